using System;
using Microsoft.UltraCam.Dfi.Managed;

// Opens a DFI file, prints its header, then the size of each blob named after it.
if (args.Length < 1) {
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE [BLOB...]");
    return 2;
}

DfiFile dfi = new DfiFile();
try {
    if (!dfi.Open(args[0])) {
        Console.Error.WriteLine(args[0] + " is not a readable DFI file");
        return 1;
    }
}
catch (Exception e) {
    Console.Error.WriteLine(e.Message);
    return 1;
}

Console.Write(dfi.FileHeader.ToString());
foreach (string name in args[1..]) {
    byte[] blob;
    if (dfi.GetBlob(name, out blob))  Console.WriteLine(name + ": " + blob.Length + " bytes");
    else                              Console.WriteLine(name + ": the file holds no blob of that name");
}
dfi.Close();
return 0;
