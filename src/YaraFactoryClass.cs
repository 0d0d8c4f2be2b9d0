/*
 * Wraps libyaraNET so callers can compile YARA rule files, scan either a stream or a file path,
 * and get the match results as JSON written to a stream they supply. The constructor creates a
 * context, a compiler and a scanner together. Rule files are added to the compiler, and GetRules
 * must then run to produce the compiled Rules that both scan methods read. Each public method
 * catches exceptions, returns false and passes the message back through a ref string instead of
 * throwing.
 */
using System;
using libyaraNET;
using Newtonsoft.Json;
using System.IO;


namespace YaraFactoryClass
{
    public class YaraFactoryClass : IDisposable
    {
        private bool Disposed;
        Rules Rules;
        Compiler Compiler;
        Scanner Scanner;
        YaraContext Context;
        public YaraFactoryClass()
        {
            Context = new YaraContext();
            Compiler = new Compiler();
            Scanner = new Scanner();
        }
        public bool AddRuleFile(ref string rules_path, ref string error_message)
        {
            bool Status = false;
            try
            {
                Compiler.AddRuleFile(rules_path);
                Status = true;
            }
            catch (Exception E)
            {
                error_message = E.Message;
            }
            return Status;
        }

        public bool GetRules(ref string error_message)
        {
            bool Status = false;
            try
            {
                // The new rules are built before the old ones are disposed, so if compilation
                // throws, the previously compiled Rules stay in place and remain usable.
                var NewRules = Compiler.GetRules();
                Rules?.Dispose();
                Rules = NewRules;
                Status = true;
            }
            catch (Exception E)
            {
                error_message = E.Message;
            }
            return Status;
        }
        public bool ScanFileStream(Stream input_stream, Stream output_stream, ref string error_message, bool scan_fast)
        {
            bool Status = false;
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // The whole input is copied into memory before scanning, so memory use grows
                    // with the size of the input stream.
                    input_stream.CopyTo(memoryStream);
                    byte[] buffer = memoryStream.ToArray();
                    // When scan_fast is true, FastMode is used; otherwise no flags are passed.
                    ScanFlags ScannerImplFlags = (scan_fast) ? ScanFlags.FastMode : ScanFlags.NoFlags;
                    var ScanResults = Scanner.ScanMemory(buffer, Rules, ScannerImplFlags);
                    var Serializer = new JsonSerializer();

                    // Disposing the StreamWriter also closes output_stream, so the caller's stream
                    // cannot be written to after this method returns.
                    using (StreamWriter SW = new StreamWriter(output_stream))
                    using (JsonWriter writer = new JsonTextWriter(SW))
                    {
                        Serializer.Serialize(writer, ScanResults);
                    }
                    Status = true;
                }
            }
            catch (Exception E)
            {
                error_message = E.Message;
            }
            return Status;
        }

        public bool ScanFileAtPath(ref string target, Stream output_stream, ref string error_message, bool scan_fast)
        {
            bool Status = false;
            try
            {
                // This method scans with a new Scanner of its own rather than the shared Scanner
                // field.
                Scanner s = new Scanner();
                ScanFlags ScannerImplFlags = (scan_fast) ? ScanFlags.FastMode : ScanFlags.NoFlags;
                var ScanResults = s.ScanFile(target, Rules, ScannerImplFlags);
                var Serializer = new JsonSerializer();

                using (StreamWriter SW = new StreamWriter(output_stream))
                using (JsonWriter writer = new JsonTextWriter(SW))
                {
                    Serializer.Serialize(writer, ScanResults);
                }
                Status = true;
            }
            catch (Exception E)
            {
                error_message = E.Message;
            }
            return Status;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // The Disposed flag turns any second call into a no-op, so neither the rules, the
            // compiler nor the context is disposed twice.
            if (!Disposed)
            {
                // When called from the finalizer, managed objects are skipped because they may
                // already have been finalized.
                if (disposing)
                {
                    if(Rules != null)
                    {
                        Rules.Dispose();
                    }
                    Compiler.Dispose();
                    Context.Dispose();
                }
                Disposed = true;
            }
        }

        ~YaraFactoryClass()
        {
            Dispose(false);
        }
    }
}
