/*
 * Translates one measurement file from the command line and prints a summary line for each record.
 * The first argument picks the translator and is compared case-insensitively; the second is the
 * file path. Each TranslateFileComplete call returns a pair: the first item is the ServiceReply
 * that PrintReply writes out, and the second holds the RecordList that is listed afterwards. SLM
 * start times are seconds added to SlmConstants.Epoch, while HVM start times are already DateTime
 * values; both print in the "u" sortable format without any time-zone conversion. Bad arguments
 * exit with 2, and every other path returns 0 whatever the reply says.
 */
using System;
using System.Linq;
using BrireTo.SelmeVex.LanteNor;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;

namespace Translate
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Translate <hvm100|hvm200|slm> <file> [--merge]");
                return 2;
            }

            string kind = args[0].ToLowerInvariant();
            string file = args[1];
            // Contains checks every argument, including the kind and file positions, so a file
            // named --merge also turns merging on. Only the HVM translators receive the flag.
            bool merge = args.Contains("--merge");

            if (kind == "slm")
            {
                var slm = new SlmTranslator().TranslateFileComplete(file);
                PrintReply(slm.Item1);
                foreach (RecordInfo rec in slm.Item2.RecordList)
                {
                    SlmRecord r = rec.SlmRec;
                    Console.WriteLine($"{rec.Name}: start {SlmConstants.Epoch.AddSeconds(r.StartTime):u}, run {r.RunTime} s, " +
                                      $"LAeq {r.LAeq:0.0} dB, Lmax {r.Max:0.0} dB, Lmin {r.Min:0.0} dB, Peak {r.Peak:0.0} dB, " +
                                      $"{r.THMngr.THRecs.Count} time-history records, {r.Events.Count} events");
                }
                return 0;
            }

            HvmTranslatorBase translator;
            if (kind == "hvm100")
            {
                translator = new Hvm100Translator();
            }
            else if (kind == "hvm200")
            {
                translator = new Hvm200Translator();
            }
            else
            {
                Console.WriteLine($"unknown kind: {args[0]}");
                return 2;
            }

            var hvm = translator.TranslateFileComplete(file, merge);
            PrintReply(hvm.Item1);
            if (hvm.Item2 != null)
            {
                foreach (HvmRecordInfo rec in hvm.Item2.RecordList)
                {
                    HvmRecord r = rec.HvmRec;
                    Console.WriteLine($"{rec.Name}: start {r.MeasStartTime:u}, run {r.RunTimeSeconds} s, " +
                                      $"Aeq X {r.OvAeqX:0.000} Y {r.OvAeqY:0.000} Z {r.OvAeqZ:0.000} Sum {r.OvAeqSum:0.000} {r.SelectedUnitsString}, " +
                                      $"A8 Sum {r.A8Sum:0.000}");
                }
            }
            return 0;
        }

        private static void PrintReply(ServiceReply reply)
        {
            Console.WriteLine($"{reply.Response}: {reply.Message}");
        }
    }
}
