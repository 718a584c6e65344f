/*
 * Builds the dashboard's health view. The constructor sets the greeting, OS name and uptime text
 * once, then starts a refresh. RefreshAsync runs Measure on a worker thread. Measure reads RAM
 * load through a Win32 call and drive usage through DriveInfo, combines them into one 0–100 score
 * and returns everything as an immutable Snapshot. The snapshot is then copied onto bindable
 * properties on the UI thread, where the score also picks a label, a colour and an advice line.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels
{
    public class DashboardViewModel : ViewModelBase
    {
        // État de santé : score 0–100 + couleur + phrase d'interprétation.
        private int _score;
        public int Score
        {
            get => _score;
            private set
            {
                // ScoreSweep is computed from Score, so it is re-announced only when Set reports a
                // real change.
                if (Set(ref _score, value))
                    OnPropertyChanged(nameof(ScoreSweep));
            }
        }
        private string _scoreText = "";
        public string ScoreText { get => _scoreText; private set => Set(ref _scoreText, value); }
        private IBrush _scoreBrush = Brushes.Gray;
        public IBrush ScoreBrush { get => _scoreBrush; private set => Set(ref _scoreBrush, value); }
        /// <summary>
        /// Arc angle in degrees for the score ring; a score of 75 gives 75 / 100 × 360 = 270.
        /// </summary>
        public double ScoreSweep => Score / 100.0 * 360.0;
        private string _scoreAdvice = "";
        public string ScoreAdvice { get => _scoreAdvice; private set => Set(ref _scoreAdvice, value); }

        private string _greeting = "Bienvenue";
        public string Greeting { get => _greeting; private set => Set(ref _greeting, value); }
        private string _osText = "";
        public string OsText { get => _osText; private set => Set(ref _osText, value); }
        private string _uptimeText = "";
        public string UptimeText { get => _uptimeText; private set => Set(ref _uptimeText, value); }

        // Mémoire RAM
        private double _ramPercent;
        public double RamPercent { get => _ramPercent; private set => Set(ref _ramPercent, value); }
        private string _ramText = "—";
        public string RamText { get => _ramText; private set => Set(ref _ramText, value); }
        private string _ramDetail = "";
        public string RamDetail { get => _ramDetail; private set => Set(ref _ramDetail, value); }

        // Disque système
        private double _diskPercent;
        public double DiskPercent { get => _diskPercent; private set => Set(ref _diskPercent, value); }
        private string _diskText = "—";
        public string DiskText { get => _diskText; private set => Set(ref _diskText, value); }
        private string _diskDetail = "";
        public string DiskDetail { get => _diskDetail; private set => Set(ref _diskDetail, value); }

        // Autres disques
        private string _drivesText = "";
        public string DrivesText { get => _drivesText; private set => Set(ref _drivesText, value); }
        private string _drivesDetail = "";
        public string DrivesDetail { get => _drivesDetail; private set => Set(ref _drivesDetail, value); }

        /// <summary>
        /// Set by the hosting view; Go forwards page names through it and does nothing while it is
        /// null.
        /// </summary>
        public Action<string>? Navigate { get; set; }

        public DashboardViewModel()
        {
            var h = DateTime.Now.Hour;
            // Hours 0–4 and 18–23 give the evening greeting, 5–11 the morning one and 12–17 the
            // afternoon one.
            Greeting = h < 5 || h >= 18 ? "Bonsoir" : h < 12 ? "Bonjour" : "Bon après-midi";

            // Keeps only the text before the first '(' of the OS description; a failure leaves
            // OsText empty.
            try { OsText = RuntimeInformation.OSDescription.Split('(')[0].Trim(); } catch { }
            try
            {
                // TickCount64 counts milliseconds since boot, so 26 hours shows as "1 j 2 h",
                // while under a day only hours and minutes are shown.
                var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
                UptimeText = up.TotalDays >= 1
                    ? $"Allumé depuis {(int)up.TotalDays} j {up.Hours} h"
                    : $"Allumé depuis {up.Hours} h {up.Minutes} min";
            }
            catch { }

            // Started without awaiting, so the view first shows placeholder values and the
            // measurements fill in later.
            _ = RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            // The drive and memory probes can block, so they run on the thread pool; only the
            // assignment of results happens on the UI thread, where bound properties must change.
            var snap = await Task.Run(Measure);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                RamPercent = snap.RamPercent; RamText = snap.RamText; RamDetail = snap.RamDetail;
                DiskPercent = snap.DiskPercent; DiskText = snap.DiskText; DiskDetail = snap.DiskDetail;
                DrivesText = snap.DrivesText; DrivesDetail = snap.DrivesDetail;
                Score = snap.Score;
                // Bands on the snapshot score are 80 and up, 60–79, 40–59, and below 40.
                var (text, brush, advice) = snap.Score >= 80
                    ? ("Excellent", Brush("#248a3d"), "Rien à signaler. Votre PC tourne au mieux de sa forme.")
                    : snap.Score >= 60
                        ? ("Bon état", Brush("#007aff"), "Quelques fichiers inutiles s'accumulent. Un nettoyage ferait du bien.")
                        : snap.Score >= 40
                            ? ("Correct", Brush("#c25100"), "L'espace disque ou la mémoire commencent à manquer.")
                            : ("À optimiser", Brush("#d70015"), "Votre PC est à l'étroit. Un nettoyage est vivement conseillé.");
                ScoreText = text; ScoreBrush = brush; ScoreAdvice = advice;
            });
        }

        /// <summary>
        /// Immutable carrier that lets Measure build every value off the UI thread and hand them
        /// over in one piece.
        /// </summary>
        private readonly record struct Snapshot(
            double RamPercent, string RamText, string RamDetail,
            double DiskPercent, string DiskText, string DiskDetail,
            string DrivesText, string DrivesDetail, int Score);

        /// <summary>
        /// The RAM and system disk probes start from a neutral sub-score of 50 and "—" text, so a
        /// failed or unsupported probe still yields a usable score instead of throwing.
        /// </summary>
        private static Snapshot Measure()
        {
            // Mémoire vive (Windows)
            double ramPercent = 0, ramScore = 50;
            string ramText = "—", ramDetail = "";
            if (FileHelper.IsWindows)
            {
                // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
                var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (GlobalMemoryStatusEx(ref mem))
                {
                    ramPercent = mem.dwMemoryLoad;
                    ramText = $"{mem.dwMemoryLoad}%";
                    ramDetail = FileHelper.FormatSize((long)(mem.ullTotalPhys - mem.ullAvailPhys)) + " / " + FileHelper.FormatSize((long)mem.ullTotalPhys);
                    // dwMemoryLoad is the percentage in use, so the RAM sub-score is the
                    // percentage free; a 60% load gives 40.
                    ramScore = 100 - mem.dwMemoryLoad;
                }
            }

            // Disque du système
            double diskPercent = 0, diskScore = 50;
            string diskText = "—", diskDetail = "";
            try
            {
                // Measures the drive holding the Windows folder, and falls back to C:\ when
                // GetPathRoot returns null.
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
                var sys = new DriveInfo(root);
                if (sys.IsReady)
                {
                    long used = sys.TotalSize - sys.TotalFreeSpace;
                    diskPercent = sys.TotalSize > 0 ? used * 100.0 / sys.TotalSize : 0;
                    diskText = $"{diskPercent:0}%";
                    diskDetail = FileHelper.FormatSize(sys.TotalFreeSpace) + " libres sur " + FileHelper.FormatSize(sys.TotalSize);
                    double freePct = 100 - diskPercent;
                    // Free space is weighted threefold and capped at 100, so any drive with 34% or
                    // more free scores full marks; 30% free gives 90.
                    diskScore = Math.Min(100, freePct * 3);
                }
            }
            catch { }

            // Autres disques
            string drivesText = "", drivesDetail = "";
            try
            {
                // IsReady and DriveType can throw for a single drive, so each check is guarded and
                // a failing drive is left out instead of ending the whole listing.
                var drives = DriveInfo.GetDrives()
                    .Where(x => { try { return x.IsReady && (x.DriveType == DriveType.Fixed || x.DriveType == DriveType.Removable); } catch { return false; } })
                    .ToList();
                drivesText = drives.Count.ToString();
                // A drive whose size cannot be read counts as 0 bytes in the total.
                drivesDetail = FileHelper.FormatSize(drives.Sum(x => { try { return x.TotalSize; } catch { return 0L; } })) + " au total";
            }
            catch { }

            // Disk weighs 50%, RAM 30%, plus a fixed 20 points, so the maximum is exactly 100. For
            // example, 90 for disk and 40 for RAM give 45 + 12 + 20 = 77, shown as "Bon état".
            // With both probes at their default 50, the score is 60.
            int score = (int)Math.Round(Math.Clamp(0.50 * diskScore + 0.30 * ramScore + 20, 0, 100));
            return new Snapshot(ramPercent, ramText, ramDetail, diskPercent, diskText, diskDetail, drivesText, drivesDetail, score);
        }

        /// <summary>
        /// Parses a #rrggbb string into a new solid brush on each call.
        /// </summary>
        private static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));

        public void Go(string page) => Navigate?.Invoke(page);

        /// <summary>
        /// Win32 memory query, called only when FileHelper.IsWindows is true; a false return leaves
        /// the RAM defaults in place.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Field order and types must match the native layout, because the struct is filled in
        /// place through the ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}
