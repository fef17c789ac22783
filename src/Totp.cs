/*
 * Computes the current time-based one-time code with HMAC-SHA1, from either a bare Base32 secret
 * or an otpauth URI. The URI's secret, digits and period parameters override the defaults of 6
 * digits and 30 seconds, and any failure yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrileNix {
internal static class Totp {
    public static string Code(string s) {
        try {
            if(string.IsNullOrEmpty(s)) return string.Empty;
            var secret=s; int digits=6; int period=30;
            if(s.StartsWith("otpauth://")) {
                var qs=s.Substring(s.IndexOf('?')+1).Split('&');
                secret=string.Empty;
                foreach(var p in qs) {
                    var kv=p.Split(new[]{'='},2);
                    if(kv.Length!=2) continue;
                    if(kv[0]=="secret") secret=Uri.UnescapeDataString(kv[1]);
                    else if(kv[0]=="digits") int.TryParse(kv[1],out digits);
                    else if(kv[0]=="period") int.TryParse(kv[1],out period);
                }
            }
            var key=Base32(secret);
            if(key.Length==0) return string.Empty;
            // The step counts whole periods since the Unix epoch, so 59 seconds with a 30-second
            // period is step 1. The 8-byte counter is then hashed big-endian.
            long step=(long)Math.Floor((DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds/period);
            var data=BitConverter.GetBytes(step);
            if(BitConverter.IsLittleEndian) Array.Reverse(data);
            byte[] hash;
            using(var hmac=new System.Security.Cryptography.HMACSHA1(key)) hash=hmac.ComputeHash(data);
            // The low nibble of the last byte picks four hash bytes and the top bit is cleared.
            // The result is reduced modulo 10^digits and zero-padded.
            int off=hash[hash.Length-1]&0x0F;
            int bin=((hash[off]&0x7F)<<24)|(hash[off+1]<<16)|(hash[off+2]<<8)|hash[off+3];
            int mod=(int)Math.Pow(10,digits);
            return (bin%mod).ToString().PadLeft(digits,'0');
        } catch { return string.Empty; }
    }
    static byte[] Base32(string s) {
        const string A="ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Uppercases the input and drops characters outside the alphabet, such as spaces and '='
        // padding. Each character adds 5 bits and a byte is emitted per 8 bits, so 16 characters
        // give 10 bytes.
        s=new string(s.ToUpperInvariant().Where(c=>A.IndexOf(c)>=0).ToArray());
        var bytes=new List<byte>();
        int buf=0,count=0;
        foreach(var c in s) {
            buf=(buf<<5)|A.IndexOf(c); count+=5;
            if(count>=8) { bytes.Add((byte)(buf>>(count-8))); count-=8; }
        }
        return bytes.ToArray();
    }
}
}
