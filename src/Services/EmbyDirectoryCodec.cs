/*
 * Decompresses a gzip payload only when every part checks out. The header must follow the gzip
 * format, and the output must equal the expected length within RawLimit. The compressed data must
 * end exactly at the trailer, and the trailer's size and CRC must match the output.
 */
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Models = PelleNor.Models;
namespace PelleNor.Services;
public static class EmbyDirectoryCodec
{
 public const int CompressedLimit=8*1024*1024;
 public const int RawLimit=32*1024*1024;
 public const int BodyLimit=8*1024*1024;
 static readonly UTF8Encoding Utf8=new(false,true);
 static readonly uint[] Table=Enumerable.Range(0,256).Select(n=>{uint v=(uint)n;for(int i=0;i<8;i++)v=(v&1)!=0?0xedb88320^(v>>1):v>>1;return v;}).ToArray();
 public static string Sha(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
 public static byte[] Gunzip(byte[] bytes,int expected,CancellationToken token)
 {
  // 18 bytes is the 10-byte fixed header plus the 8-byte trailer. The magic bytes, method 8
  // (deflate) and zero reserved flag bits are all required.
  if(bytes.Length<18||bytes[0]!=0x1f||bytes[1]!=0x8b||bytes[2]!=8||(bytes[3]&0xe0)!=0)throw new InvalidDataException("gzip 头无效");
  int pos=10;byte flags=bytes[3];
  if((flags&4)!=0){if(pos+2>bytes.Length-8)throw new InvalidDataException("gzip 头截断");int xlen=bytes[pos]|(bytes[pos+1]<<8);pos+=2+xlen;}
  // Flags 8 and 16 mark the zero-terminated name and comment fields, which are skipped past their
  // terminator.
  foreach(int bit in new[]{8,16}) if((flags&bit)!=0){while(pos<bytes.Length-8&&bytes[pos++]!=0){}if(pos>=bytes.Length-8)throw new InvalidDataException("gzip 头截断");}
  // Flag 2 adds a header checksum, the low 16 bits of the CRC over all preceding header bytes.
  if((flags&2)!=0){if(pos+2>bytes.Length-8||(int)(Crc(bytes.AsSpan(0,pos))&0xffff)!=(bytes[pos]|(bytes[pos+1]<<8)))throw new InvalidDataException("gzip 头校验失败");pos+=2;}
  if(pos>=bytes.Length-8)throw new InvalidDataException("gzip 截断");
  using var input=new ByteStream(bytes,pos,bytes.Length-8);
  using var deflate=new DeflateStream(input,CompressionMode.Decompress,true);
  using var output=new MemoryStream();
  byte[] buffer=new byte[64*1024];
  while(true)
  {
   token.ThrowIfCancellationRequested();
   int read=deflate.Read(buffer);
   if(read==0)break;
   // Checked before writing, so oversized output fails after at most one extra 64 KiB read.
   if(output.Length+read>expected||output.Length+read>RawLimit)throw new InvalidDataException("gzip 展开超限");
   output.Write(buffer,0,read);
  }
  var result=output.ToArray();
  // Offset equal to the trailer start means the deflate data used exactly the bytes before the
  // trailer.
  if(result.Length!=expected||input.Offset!=bytes.Length-8||(int)BitConverter.ToUInt32(bytes,bytes.Length-4)!=result.Length||BitConverter.ToUInt32(bytes,bytes.Length-8)!=Crc(result))
   throw new InvalidDataException("gzip 长度、尾部或 CRC 无效");
  return result;
 }
 private sealed class ByteStream(byte[] bytes,int start,int end):Stream
 {
  byte[] _bytes=bytes;int _end=end;
  public int Offset{get;private set;}=start;
  /// <summary>
  /// Returning one byte per call keeps Offset exactly at the bytes the decoder consumed.
  /// </summary>
  public override int Read(byte[] buffer,int offset,int count){if(count==0||Offset>=_end)return 0;buffer[offset]=_bytes[Offset++];return 1;}
  public override bool CanRead=>true;public override bool CanSeek=>false;public override bool CanWrite=>false;
  public override long Length=>_end;public override long Position{get=>Offset;set=>throw new NotSupportedException();}
  public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();public override void SetLength(long n)=>throw new NotSupportedException();
  public override void Write(byte[] b,int o,int c)=>throw new NotSupportedException();
 }
 static uint Crc(ReadOnlySpan<byte> bytes){uint crc=0xffffffff;foreach(var b in bytes)crc=Table[(int)(((uint)b^crc)&0xff)]^(crc>>8);return ~crc;}
}
