using System;
using System.Collections.Generic;
using UnityEngine;

// The pylon solver (lost from the first commit; written from its callers in PylonController): checks a reinforced
// concrete pylon under N (kN) and M (kN·m) and picks the lightest section and rebar that pass. Units: m, kN, MPa.
// Section: width x length (m), bars on the two faces across the length, NumRebar bars on each face along the width.
// FindBestPilon returns [0] reinforcement %, [1] N utilisation, [2] rebar strain, [3] concrete strain, [4] design
// moment (kN·m), [5] width m, [6] length m, [7] bars a face, [8] bar Ø m, [9] slab punching, [10] stability;
// null when no candidate passes (or, for a check, the values of the given section).
public class JobSolvePilon2
{
    public bool EnableDebug, Podborcheck;
    public float HP, CoverDepth, ARP, DRXT1, STR1, Eccentricity, Fibcr, AxialForce, Moment, Rs, Rb, MinShag, NumLevel, Hplite, RbtPliti;
    public int NumIter, Karkasi;
    public List<float> hlist = new List<float>(), blist = new List<float>(), Darm = new List<float>();
    public List<int> Narm = new List<int>();

    const float Es = 200000f;

    public List<float> FindBestPilon(int subIters, float minArm, float maxArm, float minUse, float longShare, float lenMin, float lenMax, float thkMin, float thkMax, int fullSelection)
    {
        List<float> widths = new List<float>(), lengths = Steps(lenMin, lenMax, NumIter);
        if (fullSelection == 1)
        {
            foreach (float h in hlist)
                if (h >= thkMin - 1e-6f && h <= thkMax + 1e-6f) widths.Add(h);
            if (widths.Count == 0) widths = Steps(thkMin, thkMax, subIters);
        }
        else
        {
            widths.Add(thkMin);
        }

        List<float> best = null, first = null;
        float bestWeight = float.MaxValue;
        bool bestUsed = false;
        foreach (float b in widths)
            foreach (float l in lengths)
                foreach (float d in Darm)
                    foreach (int n in Narm)
                    {
                        List<float> r = Check(b, l, n, d, longShare);
                        if (first == null) first = r;
                        float use = Mathf.Max(Mathf.Max(r[1], r[2]), Mathf.Max(Mathf.Max(r[3], r[9]), r[10]));
                        float spacing = n > 1 ? (b - 2f * (CoverDepth + DRXT1) - d) / (n - 1) : b;
                        bool ok = use <= 1f && r[0] >= minArm && r[0] <= maxArm && spacing >= MinShag && (d <= 0f || STR1 <= 15f * d);
                        if (!Podborcheck || !ok) continue;
                        // the lightest section, then the least steel; a section used at least to minUse comes first
                        float weight = b * l * 100f + r[0] * b * l;
                        bool used = use >= minUse;
                        if (best == null || (used && !bestUsed) || (used == bestUsed && weight < bestWeight))
                        {
                            best = r;
                            bestWeight = weight;
                            bestUsed = used;
                        }
                    }
        List<float> result = Podborcheck ? best : first;
        if (EnableDebug)
            Debug.Log(result == null ? "JobSolvePilon2: no section passes" : "JobSolvePilon2: " + string.Join(" ", result));
        return result;
    }

    static List<float> Steps(float from, float to, int count)
    {
        List<float> list = new List<float>() { from };
        int n = Math.Max(1, count);
        for (int i = 1; i <= n && to - from > 1e-6f; i++) list.Add(from + (to - from) * i / n);
        return list;
    }

    // One section (width b, length l), n bars of Ø d on each of the two faces across the length, checked about both axes:
    // the larger strains, moment and stability count (about the thin side each face's bars spread over the width, and the
    // moment and the load's eccentricity, which act along the length, give way to the accidental eccentricity alone).
    public List<float> Check(float b, float l, int n, float d, float longShare)
    {
        List<float> r = Check(b, l, n, d, longShare, 1f, true), thin = Check(l, b, n, d, longShare, n > 1 ? (n + 1f) / (3f * (n - 1)) : 0f, false);
        foreach (int i in new[] { 2, 3, 4, 10 }) r[i] = Math.Max(r[i], thin[i]);
        return r;
    }

    // About the axis across l: barShare scales the bars' second moment 2 x asFace x (l/2 - a)^2.
    List<float> Check(float b, float l, int n, float d, float longShare, float barShare, bool alongLength)
    {
        float rb = Rb * 1000f, rs = Rs * 1000f, rsc = Math.Min(Rs, 400f) * 1000f; // kPa
        float eb = 7880f * Mathf.Sqrt(Math.Max(Rb, 1f)) * 1000f;                // initial modulus of the class, kPa
        float a = CoverDepth + DRXT1 + d / 2f;                                    // face to the bars' axis
        float asFace = n * Mathf.PI * d * d / 4f, area = b * l;
        float percent = 2f * asFace / area * 100f;

        // eccentricity: of the load, of the moment, accidental (SP 63.13330 4.2.6)
        float n0 = Math.Max(AxialForce, 1e-3f);
        float e0 = (alongLength ? Math.Abs(Moment) / n0 + Math.Abs(Eccentricity) : 0f) + Math.Max(Math.Max(HP / 600f, l / 30f), 0.01f);

        // stability: critical force with the long-term share of the load (SP 63.13330 8.1.15)
        float inertia = b * l * l * l / 12f, inertiaS = 2f * asFace * (l / 2f - a) * (l / 2f - a) * barShare;
        float phiL = 1f + Mathf.Clamp01(longShare);
        float deltaE = Mathf.Clamp(e0 / l, 0.15f, 1.5f);
        float stiffness = 0.15f * eb * inertia / (phiL * (0.3f + deltaE)) + 0.7f * Es * 1000f * inertiaS;
        float ncr = Mathf.PI * Mathf.PI * stiffness / (HP * HP);
        float stability = n0 / ncr;
        float eta = stability < 1f ? 1f / (1f - stability) : 10f;
        float moment = n0 * e0 * eta;

        // strength by N; stresses of the elastic (transformed) section under N and the design moment, the concrete's
        // strain with its creep under the long-term share, against 0.0035
        float nUlt = rb * area + rsc * 2f * asFace;
        float alpha = Es * 1000f / eb;
        float aRed = area + alpha * 2f * asFace, iRed = inertia + alpha * inertiaS;
        float sigmaTop = n0 / aRed + moment * (l / 2f) / iRed;
        float sigmaBar = Math.Max(Math.Abs(n0 / aRed + moment * (l / 2f - a) / iRed), Math.Abs(n0 / aRed - moment * (l / 2f - a) / iRed));

        // punching of the slab by the load a floor brings (SP 63.13330 8.1.46), cages double the concrete's part
        float h0 = Math.Max(Hplite - 0.03f, 0.01f);
        float u = 2f * (b + l + 2f * h0);
        float punching = n0 / Math.Max(NumLevel, 1f) / (RbtPliti * 1000f * u * h0 * (Karkasi > 0 ? 2f : 1f));

        return new List<float>
        {
            percent, n0 / nUlt, alpha * sigmaBar / rs, sigmaTop / eb * (1f + longShare * Fibcr) / 0.0035f, moment,
            b, l, n, d, punching, stability
        };
    }
}
