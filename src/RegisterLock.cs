/*
 * Derives a session-local semaphore name from the register's full path and takes it without
 * waiting; TryAcquire returns a Handle whose Dispose releases and closes it, or null when another
 * holder exists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LorviRia
{
    /// <summary>
    /// Sorgt dafuer, dass je Belegregister nur ein Programmfenster gleichzeitig arbeitet. Die Sperre
    /// ist eine benannte Semaphore in der lokalen Sitzung, abgeleitet aus dem Registerpfad.
    /// </summary>
    public static class RegisterLock
    {
        public sealed class Handle : IDisposable
        {
            private Semaphore s;

            internal Handle(Semaphore sem)
            {
                s = sem;
            }

            public void Dispose()
            {
                // The exchange makes Dispose run its release only once, and a release error is
                // swallowed so the semaphore is still closed.
                var cur = Interlocked.Exchange(ref s, null);
                if (cur != null)
                {
                    try { cur.Release(); }
                    catch { }
                    cur.Dispose();
                }
            }
        }

        /// <summary>Fordert die Sperre fuer das Register an. null = ein anderes Fenster haelt dieselbe
        /// Sperre bereits.</summary>
        public static Handle TryAcquire(string registerPath)
        {
            string key;
            using (var sha = SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(registerPath).ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
            Semaphore sem;
            try { sem = new Semaphore(1, 1, @"Local\LorviRia-" + key); }
            catch { return new Handle(null); } // ohne Semaphore wird ohne Sperre weitergearbeitet
            // The semaphore allows one count at most, and WaitOne(0) never blocks, so a second
            // window gets null right away.
            if (sem.WaitOne(0)) return new Handle(sem);
            sem.Dispose();
            return null;
        }
    }
}
