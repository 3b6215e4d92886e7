// Finds singularities in LIRA's reinforcement fields (the first commit lost this class): spikes of As over a few
// cells, as at point supports, where a cell's As in a layer far exceeds the mean of its neighbours in that layer.
// Each cell gets the score 0..1 of its worst layer, a class and a palette index.
using System;

public class LiraSingularityPostprocessor
{
    public class Settings
    {
        public int WindowRadius = 4;      // neighbours within this many cells
        public float CriticalRatio = 3f;  // As / neighbours' mean at which the score reaches 1
    }

    public enum CellStatus { Clear, Stable, Sensitive, Irrational, Likely, Critical }

    public struct CellInfo
    {
        public CellStatus Status;
        public float Score01;
    }

    public class Result
    {
        public bool kfi;
        public int StableCount, SensitiveCount, IrrationalCount, LikelyCount, CriticalCount, Nx, Nz;
        public CellInfo[,] Cells;
        public int[,] PaletteIndex;
    }

    /// <summary>
    /// nx and nz come from asxBot, which must not be null; the other grids may be null but must be
    /// at least nx by nz.
    /// </summary>
    public Result bod(double[,] asxBot, double[,] asxTop, double[,] asyBot, double[,] asyTop, Settings s)
    {
        s = s ?? new Settings();
        int nx = asxBot.GetLength(0), nz = asxBot.GetLength(1);
        var r = new Result { Nx = nx, Nz = nz, Cells = new CellInfo[nx, nz], PaletteIndex = new int[nx, nz] };
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                // Stays -1 when no layer has a value here; such cells keep the default CellInfo
                // (Clear, score 0), palette 0, and are not counted.
                float score = -1f;
                foreach (double[,] g in new[] { asxBot, asxTop, asyBot, asyTop })
                {
                    if (g == null || double.IsNaN(g[i, j])) continue;
                    double sum = 0; int n = 0;
                    for (int a = Math.Max(0, i - s.WindowRadius); a <= Math.Min(nx - 1, i + s.WindowRadius); a++)
                        for (int b = Math.Max(0, j - s.WindowRadius); b <= Math.Min(nz - 1, j + s.WindowRadius); b++)
                            if ((a != i || b != j) && !double.IsNaN(g[a, b])) { sum += g[a, b]; n++; }
                    // With no valid neighbour the cell is compared with itself: ratio 1, score 0.
                    double mean = n > 0 ? sum / n : g[i, j];
                    // The 1e-9 floor keeps a zero or negative mean from dividing by zero; any
                    // positive As over such a mean scores 1.
                    double ratio = g[i, j] / Math.Max(mean, 1e-9);
                    // With CriticalRatio 3, a ratio of 2 gives (2 - 1) / 2 = 0.5, which is
                    // Irrational; a ratio of 1 or less gives 0.
                    score = Math.Max(score, (float)Math.Max(0, Math.Min(1, (ratio - 1) / Math.Max(1e-6, s.CriticalRatio - 1))));
                }
                if (score < 0f) continue;
                CellStatus status = score < 0.2f ? CellStatus.Stable : score < 0.4f ? CellStatus.Sensitive
                    : score < 0.6f ? CellStatus.Irrational : score < 0.8f ? CellStatus.Likely : CellStatus.Critical;
                r.Cells[i, j] = new CellInfo { Status = status, Score01 = score };
                // 19.99 maps 0..1 onto 0..19, so a score of 1 gives 19, not 20.
                r.PaletteIndex[i, j] = (int)Math.Floor(score * 19.99f);
                switch (status)
                {
                    case CellStatus.Stable: r.StableCount++; break;
                    case CellStatus.Sensitive: r.SensitiveCount++; break;
                    case CellStatus.Irrational: r.IrrationalCount++; break;
                    case CellStatus.Likely: r.LikelyCount++; break;
                    default: r.CriticalCount++; break;
                }
            }
        // True once any cell had a value in some layer.
        r.kfi = r.StableCount + r.SensitiveCount + r.IrrationalCount + r.LikelyCount + r.CriticalCount > 0;
        return r;
    }
}
