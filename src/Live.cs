/*
 * Rebuilds a file by applying the "live" delta resource to an original whose SHA-256 matches a
 * fixed value. Output is the inflated header, then copy records reading ranges of the original and
 * insert records carrying literal bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;

internal class Live {
    public const string target = "6601a7fe427c60e1604aeef3ff7d61cb3ddf054293098598ab5bf05d630f3c07";
    private const string source = "b9fa0ac3c246b89377022d8cf249a18655b09d96c364ac2c4075b2f45cf53649";
    /// <summary>
    /// Lowercase hex with no separators, the same form as the constants.
    /// </summary>
    private static string Digest(string file){using(var stream=File.OpenRead(file))using(var hasher=SHA256.Create())return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
    public static bool Build(string path,string stage){
        if(!File.Exists(path)||Digest(path)!=source)return false;
        using(var patch=new BinaryReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("live")))
        using(var original=File.OpenRead(path))
        using(var output=File.Create(stage)){
            // An Int32 length prefix sizes the header; records follow it.
            var header=patch.ReadBytes(patch.ReadInt32());
            // Skipping 2 leading and 4 trailing bytes leaves raw deflate data for DeflateStream.
            using(var inflater=new DeflateStream(new MemoryStream(header,2,header.Length-6),CompressionMode.Decompress))inflater.CopyTo(output);
            var buffer=new byte[1<<18];
            while(patch.BaseStream.Position<patch.BaseStream.Length){
                int position=patch.ReadInt32(),length=patch.ReadInt32();
                // A negative position marks an insert record, whose length literal bytes follow in
                // the patch.
                if(position<0){output.Write(patch.ReadBytes(length),0,length);continue;}
                original.Position=position;
                while(length>0){
                    int read=original.Read(buffer,0,Math.Min(buffer.Length,length));
                    // The original ended before the record's length was copied.
                    if(read==0)throw new EndOfStreamException();
                    output.Write(buffer,0,read);length-=read;
                }
            }
        }
        // Output is closed by now, so the hash covers the whole file; a mismatched file stays on
        // disk.
        if(Digest(stage)!=target)throw new InvalidDataException("资源差异校验失败");
        return true;
    }
}
