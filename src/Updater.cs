/*
 * Downloads a game from a JSON manifest in three steps, each reporting failure through a null or
 * false result and an error string instead of an exception. Fetch reads the manifest, totals its
 * file sizes and works out the folder the files are served from. Plan checks each file already in
 * the install folder by size and SHA-256 and keeps only those still needed. Apply streams each
 * planned file to a ".part" file, checks it, swaps it into place and writes the version file last.
 * Apply depends on Fetch having set Base and on Plan having set Bytes, so the calls go in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace CalraTor
{
    // One game file of the manifest; Path is relative to the install folder, '/' between folders.
    [DataContract]
    class UFile
    {
        [DataMember(Name = "path")] public string Path { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    // <site>/launcher/manifest.json; Size and Base are worked out by Fetch.
    [DataContract]
    class UManifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "build")] public int Build { get; set; }
        [DataMember(Name = "files")] public List<UFile> Files { get; set; }
        /// <summary>
        /// The sum of every file's Size, filled in by Fetch; it has no DataMember, so JSON never
        /// sets it.
        /// </summary>
        public long Size;
        public string Base;
    }

    // The files that still need downloading, and their total size.
    class UPlan
    {
        public UManifest Manifest;
        public List<UFile> Files = new List<UFile>();
        /// <summary>
        /// The sum of the planned files' sizes; Apply divides by it to get the overall progress
        /// fraction.
        /// </summary>
        public long Bytes;
    }

    // Reads the manifest and downloads the game files. No WPF here: the window marshals progress.
    static class Updater
    {
        public const string UserAgent = "SymemexKurulum/1.0";

        /// <summary>
        /// Any failure, including a reply that isn't valid manifest JSON, returns null with err
        /// set.
        /// </summary>
        public static UManifest Fetch(string url, out string err)
        {
            err = null;
            try
            {
                using (var resp = (HttpWebResponse)Request(url).GetResponse())
                using (var s = resp.GetResponseStream())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) { err = "Sunucu yanıt vermedi: " + (int)resp.StatusCode; return null; }
                    var m = (UManifest)new DataContractJsonSerializer(typeof(UManifest)).ReadObject(s);
                    if (m.Files == null) m.Files = new List<UFile>();
                    foreach (UFile f in m.Files) m.Size += f.Size;
                    // Files are served from the manifest's own folder + "files/".
                    m.Base = url.Substring(0, url.LastIndexOf('/') + 1) + "files/";
                    return m;
                }
            }
            catch (WebException ex) { err = "Sunucuya ulaşılamadı: " + ex.Message; }
            catch (Exception ex) { err = "Paket bilgisi okunamadı: " + ex.Message; }
            return null;
        }

        /// <summary>
        /// 1610612736 is divided three times to 1.5 with i = 3, giving "1,5 GB". Values beyond that
        /// stay in GB, and values under 1024 stay in B.
        /// </summary>
        public static string FmtSize(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // Written with a decimal comma, as the welcome text writes "1,5 GB".
            return v.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " " + u[i];
        }

        /// <summary>
        /// Progress is reported before each file is checked, so it goes from 0 up to
        /// (Count-1)/Count. With force set, no file is checked and every file is planned.
        /// </summary>
        public static UPlan Plan(string dir, UManifest m, bool force, Action<string, double, string> progress)
        {
            var plan = new UPlan { Manifest = m };
            for (int i = 0; i < m.Files.Count; i++)
            {
                UFile f = m.Files[i];
                if (progress != null) progress("Dosyalar denetleniyor…", (double)i / m.Files.Count, f.Path);
                // A file already whole is kept, so a re-run continues where it stopped.
                if (!force && Whole(Local(dir, f), f)) continue;
                plan.Files.Add(f); plan.Bytes += f.Size;
            }
            return plan;
        }

        public static bool Apply(string dir, UPlan plan, Action<string, double, string> progress, Func<bool> cancel, out string err)
        {
            err = null;
            long done = 0;
            var buf = new byte[81920];
            try
            {
                foreach (UFile f in plan.Files)
                {
                    string dest = Local(dir, f), tmp = dest + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // With last at -1, the first pass for each file always reports.
                    long got = 0; int last = -1;
                    using (var resp = Request(plan.Manifest.Base + f.Path).GetResponse())
                    using (var s = resp.GetResponseStream())
                    using (var o = File.Create(tmp))
                    {
                        int n;
                        do
                        {
                            if (cancel != null && cancel()) { err = "Kurulum iptal edildi."; return false; }
                            // Reported once per file and then once per whole percent.
                            double frac = plan.Bytes > 0 ? (double)(done + got) / plan.Bytes : 1;
                            if ((int)(frac * 100) != last)
                            {
                                last = (int)(frac * 100);
                                if (progress != null) progress("İndiriliyor…", frac, f.Path + "   " + FmtSize(got) + " / " + FmtSize(f.Size));
                            }
                            // Read returns 0 at the end of the stream. Writing 0 bytes does
                            // nothing, and the loop then stops.
                            n = s.Read(buf, 0, buf.Length);
                            o.Write(buf, 0, n); got += n;
                        } while (n > 0);
                    }
                    // The download takes the file's name only once its size and hash are checked.
                    if (!Whole(tmp, f)) { File.Delete(tmp); err = f.Path + " bozuk indi (boyut ya da SHA-256 tutmuyor)."; return false; }
                    // File.Move won't overwrite an existing file, so the old copy is removed
                    // first. File.Delete does nothing if the file is missing.
                    File.Delete(dest);
                    File.Move(tmp, dest);
                    // Adds the manifest size, which Whole has just confirmed equals the bytes
                    // received.
                    done += f.Size;
                }
                // Written only after every file has been placed, as two lines, for example "1.0.0"
                // and "1".
                File.WriteAllText(Path.Combine(dir, "symemex.version"), plan.Manifest.Version + "\n" + plan.Manifest.Build + "\n");
                return true;
            }
            catch (Exception ex) { err = "İndirme başarısız: " + ex.Message; return false; }
        }

        static WebRequest Request(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // 15 s to get a response, and 30 s for each read from the stream.
            req.UserAgent = UserAgent; req.Timeout = 15000; req.ReadWriteTimeout = 30000;
            return req;
        }

        static string Local(string dir, UFile f)
        {
            // "data/oyun.pak" becomes dir\data\oyun.pak on Windows.
            return Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        static bool Whole(string file, UFile f)
        {
            var fi = new FileInfo(file);
            // Checking the length first avoids hashing a file that is plainly wrong. BitConverter
            // gives uppercase hex, so the comparison ignores case.
            if (!fi.Exists || fi.Length != f.Size) return false;
            using (var s = File.OpenRead(file))
            using (var h = SHA256.Create())
                return string.Equals(BitConverter.ToString(h.ComputeHash(s)).Replace("-", ""), f.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
