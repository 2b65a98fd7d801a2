using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace Ralrimex.Setup
{
    public static class Program
    {
        /// <summary>
        /// Giriş noktası. WiX'in denetimi burada devralır; pencereyi o hazırlar. "preview" argümanıyla
        /// aynı pencere WiX olmadan da açılır (önizleme ve ekran görüntüsü için).
        /// </summary>
        public static int Main(string[] args)
        {
            // A first argument of "preview" opens the window without WiX, and the remaining
            // arguments go to Preview.Run.
            if (args.Length > 0 && args[0] == "preview")
                return OnSta(() => Preview.Run(args.Skip(1).ToArray()));

            try
            {
                ManagedBootstrapperApplication.Run(new SetupApp());
            }
            catch (Exception ex)
            {
                // Önyükleyici burada çökerse Burn arayüzü hiç açılmaz ve sihirbaz hiç çalışmaz. Hatayı
                // geçici bir dosyaya yazıyoruz ki onarım edilebilsin.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "RalrimexSetup-ba-error.txt"),
                    "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) + "\r\n" + ex +
                    "\r\nargs: " + string.Join(" ", args));
                // The failure is rethrown with its original stack after the file is written, so it
                // still reaches the caller.
                throw;
            }
            return 0;
        }

        /// <summary>
        /// WPF STA ister. Gövdeyi kendi STA iş parçacığımızda çalıştırıyor, hatayı çağırana olduğu gibi
        /// iletiyoruz.
        /// </summary>
        internal static int OnSta(Func<int> body)
        {
            // These are written on the worker thread and read only after Join, so they hold the
            // final values.
            int exit = 0;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { exit = body(); }
                catch (Exception ex) { error = ex; }
            });
            // The apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // ExceptionDispatchInfo rethrows on the calling thread and keeps the worker's stack
            // trace.
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return exit;
        }
    }
}
