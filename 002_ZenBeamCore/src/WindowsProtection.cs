/*
 * Encrypts and decrypts bytes for the current Windows account through the DPAPI functions in
 * crypt32. Input is copied into unmanaged memory, and the result is copied back to a managed
 * array. Both buffers are freed in finally. A failed decrypt throws
 * ProtectedDataUnavailableException, while a failed encrypt throws IOException.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace ZenBeam.Core;
internal static class WindowsProtection
{
 [StructLayout(LayoutKind.Sequential)]struct Blob{public int Length;public nint Data;}
 [DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool CryptProtectData(ref Blob input,string description,nint entropy,nint reserved,nint prompt,int flags,out Blob output);
 [DllImport("crypt32.dll",SetLastError=true)]static extern bool CryptUnprotectData(ref Blob input,nint description,nint entropy,nint reserved,nint prompt,int flags,out Blob output);
 [DllImport("kernel32.dll")]static extern nint LocalFree(nint pointer);
 public static byte[] Protect(byte[] value)=>Transform(value,true);
 public static byte[] Unprotect(byte[] value)=>Transform(value,false);
 static byte[] Transform(byte[] value,bool encrypt)
 {
  var input=new Blob{Length=value.Length,Data=Marshal.AllocHGlobal(value.Length)};Blob output=default;
  // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN, so no prompt is shown. No extra entropy is passed.
  try{Marshal.Copy(value,0,input.Data,value.Length);bool ok=encrypt?CryptProtectData(ref input,null,nint.Zero,nint.Zero,nint.Zero,1,out output):CryptUnprotectData(ref input,nint.Zero,nint.Zero,nint.Zero,nint.Zero,1,out output);if(!ok){
  var error=new Win32Exception(Marshal.GetLastWin32Error());
  if(!encrypt)throw new ProtectedDataUnavailableException(error);
  throw new IOException("Windows could not protect new ZenBeam data for this account. "+error.Message,error);}var result=new byte[output.Length];Marshal.Copy(output.Data,result,0,result.Length);return result;}
  finally{Marshal.FreeHGlobal(input.Data);if(output.Data!=nint.Zero)LocalFree(output.Data);}
 }
}
