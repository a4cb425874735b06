/*
 * Runs one update check from the command line: builds an Updater from three arguments plus this
 * executable's path, lets the user confirm any offered version at the console, and prints whether
 * the update started or why it failed.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using AutoUpdate_Net472.Core;

namespace Example
{
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            try
            {
                // Fewer than three arguments throws here, and the catch below reports it.
                using (var updater = new Updater(args[0], args[1], args[2], Assembly.GetExecutingAssembly().Location))
                {
                    var started = await updater.CheckAndUpdateAsync(info =>
                    {
                        Console.WriteLine($"새 버전 {info.version} 이(가) 있습니다.");
                        Console.WriteLine(info.releaseNotes);
                        Console.Write("업데이트할까요? (y/n) ");
                        // Only an exact lowercase y agrees; anything else declines.
                        return Console.ReadLine() == "y";
                    });
                    Console.WriteLine(started ? "업데이트를 시작했습니다." : "업데이트하지 않았습니다.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("업데이트 오류: " + ex.Message);
            }
        }
    }
}
