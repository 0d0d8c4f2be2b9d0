// Stand-in for libyara.NET (a Windows-only C++/CLI assembly): the members YaraFactoryClass
// calls, doing the real work through Debian's libyara9.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static libyaraNET.Native;

namespace libyaraNET
{
    static class Native
    {
        const string Lib = "libyara.so.9";
        public delegate int Callback(IntPtr context, int message, IntPtr data, IntPtr user);
        [DllImport(Lib)] public static extern int yr_initialize();
        [DllImport(Lib)] public static extern int yr_finalize();
        [DllImport(Lib)] public static extern int yr_compiler_create(out IntPtr compiler);
        [DllImport(Lib)] public static extern void yr_compiler_destroy(IntPtr compiler);
        [DllImport(Lib)] public static extern int yr_compiler_add_string(IntPtr compiler, string rules, string ns);
        [DllImport(Lib)] public static extern IntPtr yr_compiler_get_error_message(IntPtr compiler, StringBuilder buffer, int size);
        [DllImport(Lib)] public static extern int yr_compiler_get_rules(IntPtr compiler, out IntPtr rules);
        [DllImport(Lib)] public static extern int yr_rules_destroy(IntPtr rules);
        [DllImport(Lib)] public static extern int yr_rules_scan_mem(IntPtr rules, byte[] buffer, nuint size, int flags, Callback callback, IntPtr user, int timeout);

        public static void Check(int error)
        {
            if (error != 0) throw new Exception("libyara error " + error);
        }
    }

    public class YaraContext : IDisposable
    {
        public YaraContext() => Check(yr_initialize());
        public void Dispose() => yr_finalize();
    }

    public enum ScanFlags { NoFlags = 0, FastMode = 1 }

    public class Rules : IDisposable
    {
        internal IntPtr Handle;
        public void Dispose()
        {
            if (Handle != IntPtr.Zero) yr_rules_destroy(Handle);
            Handle = IntPtr.Zero;
        }
    }

    // Each compile takes a fresh libyara compiler, which aborts on a source added after
    // yr_compiler_get_rules and on yr_compiler_get_rules after a failed add.
    public class Compiler : IDisposable
    {
        string Source = "";

        public void AddRuleFile(string path)
        {
            string source = Source + File.ReadAllText(path) + "\n";
            yr_rules_destroy(Compile(source));
            Source = source;
        }

        public Rules GetRules() => new Rules { Handle = Compile(Source) };

        static IntPtr Compile(string source)
        {
            Check(yr_compiler_create(out IntPtr compiler));
            try
            {
                if (yr_compiler_add_string(compiler, source, null) != 0)
                {
                    var message = new StringBuilder(512);
                    yr_compiler_get_error_message(compiler, message, message.Capacity);
                    throw new Exception(message.ToString());
                }
                Check(yr_compiler_get_rules(compiler, out IntPtr rules));
                return rules;
            }
            finally { yr_compiler_destroy(compiler); }
        }

        /// <summary>
        /// Dispose frees nothing here because each Compile call creates and destroys its own
        /// libyara compiler, whereas libyara.NET's Compiler holds one native compiler for its
        /// lifetime and releases it on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class ScanResult
    {
        public string Identifier;
    }

    public class Scanner
    {
        public List<ScanResult> ScanFile(string path, Rules rules, ScanFlags flags) => ScanMemory(File.ReadAllBytes(path), rules, flags);

        public List<ScanResult> ScanMemory(byte[] buffer, Rules rules, ScanFlags flags)
        {
            if ((rules?.Handle ?? IntPtr.Zero) == IntPtr.Zero) throw new InvalidOperationException("No rules: call GetRules first");
            var results = new List<ScanResult>();
            // Message 1 is CALLBACK_MSG_RULE_MATCHING; the rule's identifier follows two int32 fields.
            Check(yr_rules_scan_mem(rules.Handle, buffer, (nuint)buffer.Length, (int)flags, (context, message, data, user) =>
            {
                if (message == 1) results.Add(new ScanResult { Identifier = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data, 8)) });
                return 0;
            }, IntPtr.Zero, 0));
            return results;
        }
    }
}
