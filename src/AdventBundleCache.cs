/*
 * Loads the embedded model bundle through a disk cache named after the bundle's expected SHA-256.
 * Load first tries an existing cache file. Failing that, it copies the source into a uniquely
 * named packed file one chunk per frame, hashing as it copies. A matching hash leads to LZ4
 * recompression into a pending file, which then replaces the cache file before loading. Any
 * failure leaves a Warning and falls back to loading straight from the stream, and temporary files
 * are removed in the finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
namespace AdventSuit{
public sealed class AdventBundleCache{
public const string PackedSHA256="ba61beee83daba91b70537102c5162557858c0c2d0aaab0bcd29ae82a4c911c2";
/// <summary>
/// Passed to every load and to the recompression, so Unity refuses content with a different CRC.
/// </summary>
public const uint ContentCRC=2287549876u;
public AssetBundle Bundle{get;private set;}
public bool CacheHit{get;private set;}
public bool Rebuilt{get;private set;}
public bool UsedFallback{get;private set;}
public string Warning{get;private set;}
public string CachePath{get;private set;}
/// <summary>
/// A random suffix per instance keeps concurrent loaders from sharing temporary files.
/// </summary>
string packedPath,pendingPath;
FileStream output;
SHA256 digest;
bool Prepare(string directory){try{Directory.CreateDirectory(directory);CachePath=Path.Combine(directory,PackedSHA256+".bundle");var random=Guid.NewGuid().ToString("N");packedPath=Path.Combine(directory,PackedSHA256+"."+random+".packed");pendingPath=Path.Combine(directory,PackedSHA256+"."+random+".pending");return true;}catch(Exception e){Warning="Model cache unavailable: "+e.Message;return false;}}
/// <summary>
/// Rewinds the source before copying, and CreateNew fails rather than overwrite an existing file.
/// </summary>
bool OpenOutput(Stream source){try{source.Position=0;output=new FileStream(packedPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);digest=SHA256.Create();return true;}catch(Exception e){Warning="Model cache staging failed: "+e.Message;CloseOutput();return false;}}
/// <summary>
/// Returns -1 on error, 0 at end of stream and otherwise the byte count; the hash receives exactly
/// the bytes written.
/// </summary>
int Copy(Stream source,byte[]buffer){try{int count=source.Read(buffer,0,buffer.Length);if(count>0){output.Write(buffer,0,count);digest.TransformBlock(buffer,0,count,buffer,0);}return count;}catch(Exception e){Warning="Model cache write failed: "+e.Message;return -1;}}
/// <summary>
/// The finally block closes the output, so the packed file is complete before Recompress reads it.
/// </summary>
bool FinishOutput(){try{digest.TransformFinalBlock(Array.Empty<byte>(),0,0);if(BitConverter.ToString(digest.Hash).Replace("-","").ToLowerInvariant()!=PackedSHA256){Warning="Embedded model checksum differs; loading directly.";return false;}return true;}catch(Exception e){Warning="Model checksum verification failed: "+e.Message;return false;}finally{CloseOutput();}}
void CloseOutput(){output?.Dispose();output=null;digest?.Dispose();digest=null;}
/// <summary>
/// Delete failures are swallowed, so cleanup in the finally block cannot throw.
/// </summary>
void RemoveOwnedTemporaryFiles(){CloseOutput();foreach(var path in new[]{packedPath,pendingPath})if(!string.IsNullOrEmpty(path))try{if(File.Exists(path))File.Delete(path);}catch(Exception){}}
/// <summary>
/// The old cache is deleted first because File.Move throws if the destination exists.
/// </summary>
bool Commit(){try{if(File.Exists(CachePath))File.Delete(CachePath);File.Move(pendingPath,CachePath);return true;}catch(Exception e){Warning="Model cache commit failed: "+e.Message;return false;}}
AssetBundleCreateRequest LoadFile(){try{return AssetBundle.LoadFromFileAsync(CachePath,ContentCRC);}catch(Exception e){Warning="Model cache load failed: "+e.Message;return null;}}
AssetBundleRecompressOperation Recompress(){try{return AssetBundle.RecompressAssetBundleAsync(packedPath,pendingPath,BuildCompression.LZ4Runtime,ContentCRC);}catch(Exception e){Warning="Model cache conversion failed: "+e.Message;return null;}}
AssetBundleCreateRequest LoadDirect(Stream source){try{source.Position=0;return AssetBundle.LoadFromStreamAsync(source,ContentCRC);}catch(Exception e){Warning="Direct model load failed: "+e.Message;return null;}}
public IEnumerator Load(Stream source,string directory){if(source==null){Warning="Missing embedded models.";yield break;}
try{
if(Prepare(directory)){
// If the cached file loads no bundle, control falls through to the rebuild, which replaces that
// file.
if(File.Exists(CachePath)){var warm=LoadFile();if(warm!=null){yield return warm;if(warm.assetBundle){Bundle=warm.assetBundle;CacheHit=true;yield break;}}}
// The 2 MiB buffer yields one frame per chunk: a 10 MiB source yields five times before a
// zero-byte read ends the loop.
bool staged=OpenOutput(source);if(staged){var buffer=new byte[2*1024*1024];while(true){int read=Copy(source,buffer);if(read<0){staged=false;break;}if(read==0)break;yield return null;}if(staged)staged=FinishOutput();else CloseOutput();}
// If conversion fails, the operation's own result text becomes the Warning.
if(staged){var convert=Recompress();if(convert!=null){yield return convert;if(convert.success&&Commit()){var warm=LoadFile();if(warm!=null){yield return warm;if(warm.assetBundle){Bundle=warm.assetBundle;Rebuilt=true;yield break;}}}else if(!convert.success)Warning="Model cache conversion did not complete: "+convert.humanReadableResult;}}}
// Reached after any earlier failure; the source is rewound, so it must still be readable here.
UsedFallback=true;var direct=LoadDirect(source);if(direct!=null){yield return direct;Bundle=direct.assetBundle;}
}finally{RemoveOwnedTemporaryFiles();}}
}}
