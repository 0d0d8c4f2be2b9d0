/*
 * Compiles every argument but the last as a rule file, scans the last ("-" reads standard input),
 * writes matches to standard output, and on any failure prints the error and exits 1.
 */
using System;
using System.Linq;

string error = null, target = args.Last();
using var yara = new YaraFactoryClass.YaraFactoryClass();
bool ok = args.SkipLast(1).All(rules => yara.AddRuleFile(ref rules, ref error)) && yara.GetRules(ref error)
    && (target == "-"
        ? yara.ScanFileStream(Console.OpenStandardInput(), Console.OpenStandardOutput(), ref error, false)
        : yara.ScanFileAtPath(ref target, Console.OpenStandardOutput(), ref error, false));
if (!ok) Console.Error.WriteLine(error);
return ok ? 0 : 1;
