/*
 * Lays out the perpendicular bar spans of rectangular rebar zones and writes the new extents back
 * into each RebarZoneData. SolveLayout projects every usable zone onto its main and perpendicular
 * axes and rounds its width to a whole number of bar steps. It finds same-layer neighbours that
 * share enough length and sit within a small perpendicular gap, and keeps a spanning forest of
 * those pairs with DisjointSet. Each connected group is packed edge to edge around its centre and
 * grown one step at a time until it covers the group's original width. When applyChanges is set,
 * ResolveEndpoints then shrinks bar ends by one step wherever facing ends lie within 15 mm, and
 * counts from every stage gather in Result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class RebarSpacing
{
	/// <summary>
	/// Counters filled by SolveLayout and ResolveEndpoints; the ResolveEndpoints fields stay zero
	/// unless ApplyChanges was true.
	/// </summary>
	public sealed class Result
	{
		public int WidthChangedZones;

		public int OverlapCount;

		public int SelectedOverlapCount;

		public int ClusterCount;

		public int ClusteredBarCount;

		public int GrowCount;

		/// <summary>
		/// Set to the number of distinct segments grown at least once, not the number of grow steps
		/// (that is GrowCount).
		/// </summary>
		public int ShiftedBarCount;

		public int OverLimitBars;

		public int RemainderBars;

		public bool ApplyChanges;

		/// <summary>
		/// Despite the name, ResolveEndpoints sets this to the sum of link counts over all
		/// clusters.
		/// </summary>
		public int TotalEndpoints;

		public int AppliedAdjustments;

		public int UnresolvedCount;

		public int ExcessOverlapCount;

		public int AdjustedBarCount;

		public int FoundClusters;

		public int SkippedBars;

		public int EndpointAdjustments;

		public int FailedAdjustments;
	}

	/// <summary>
	/// Working copy of one usable zone; positions are projections onto the zone's axes in metres,
	/// widths are in millimetres.
	/// </summary>
	private sealed class RebarSegment
	{
		/// <summary>
		/// Position in the segment list, used as the DisjointSet element, the adjacency slot and
		/// the base of EndpointKey.
		/// </summary>
		public int Index;

		public RebarZoneData Zone;

		public float MainCenter;

		public float PerpCenter;

		/// <summary>
		/// MainMin..MainMax and PerpMin..PerpMax are the zone's original footprint and are not
		/// moved by packing or shrinking.
		/// </summary>
		public float MainMin;

		public float MainMax;

		public float PerpMin;

		public float PerpMax;

		/// <summary>
		/// Original zone width in millimetres, at least 1.
		/// </summary>
		public int BaseWidthMm;

		public int StepMm;

		/// <summary>
		/// Smallest width in millimetres a safe shrink may leave: the minimum bar count times the
		/// step, at least one step.
		/// </summary>
		public int SpacingLimitMm;

		/// <summary>
		/// Initial bar span, a whole number of steps, kept for reference while CoveredMm changes.
		/// </summary>
		public int TotalSpanMm;

		/// <summary>
		/// Current span in millimetres; growth adds a step, shrinking resets it from BarEnd -
		/// BarStart.
		/// </summary>
		public int CoveredMm;

		/// <summary>
		/// Width cap in millimetres checked only for logging; 0 means no cap.
		/// </summary>
		public int MaxOffsetMm;

		/// <summary>
		/// BarStart..BarEnd is the current bar extent on the perpendicular axis, in metres.
		/// </summary>
		public float BarPosition;

		public float BarStart;

		public float BarEnd;
	}

	/// <summary>
	/// Candidate adjacency between two segments; First always has the smaller PerpCenter, so its
	/// BarEnd faces Second's BarStart.
	/// </summary>
	private sealed class RebarOverlap
	{
		/// <summary>
		/// Position in the full overlap list from FindOverlaps; SolveLayout uses it to tell
		/// selected from unselected pairs.
		/// </summary>
		public int Index;

		public RebarSegment First;

		public RebarSegment Second;

		/// <summary>
		/// Gap between the original footprints in metres, negative when they intersect; it is fixed
		/// at creation, unlike GetGap.
		/// </summary>
		public float Gap;

		/// <summary>
		/// Shared main-axis length divided by the shorter segment's length, in 0..1.
		/// </summary>
		public float Overlap;

		public float SharedLength;
	}

	/// <summary>
	/// One facing end of a segment: IsFirstSide marks the upper end (BarEnd) of a lower segment,
	/// otherwise the lower end (BarStart) of an upper one.
	/// </summary>
	private sealed class RebarEndpoint
	{
		public RebarSegment Segment;

		public bool IsFirstSide;

		public int Key;

		public readonly List<RebarOverlap> Overlaps = new List<RebarOverlap>();

		/// <summary>
		/// Snapshot of the overlaps within the gap threshold when BuildEndpoints ran; later
		/// shrinking does not update it.
		/// </summary>
		public readonly List<RebarOverlap> NearOverlaps = new List<RebarOverlap>();
	}

	/// <summary>
	/// Set of near links joined through shared endpoints, with the two sides a shrink could be
	/// applied to.
	/// </summary>
	private sealed class RebarCluster
	{
		/// <summary>
		/// Mean midpoint between facing bar ends over the links; it is the primary sort key for
		/// processing order.
		/// </summary>
		public float MeanOffset;

		/// <summary>
		/// Mean centre of the shared main-axis interval over the links, the secondary sort key.
		/// </summary>
		public float MeanPosition;

		public readonly List<RebarOverlap> Links = new List<RebarOverlap>();

		public readonly List<RebarEndpoint> FirstEndpoints = new List<RebarEndpoint>();

		public readonly List<RebarEndpoint> SecondEndpoints = new List<RebarEndpoint>();
	}

	/// <summary>
	/// Assessment of shrinking every endpoint on one side of a cluster by one step.
	/// </summary>
	private sealed class GroupCheck
	{
		public bool IsFirstSide;

		public List<RebarEndpoint> Endpoints;

		/// <summary>
		/// Endpoints that are null or would drop below one step if shrunk.
		/// </summary>
		public int BlockedCount;

		/// <summary>
		/// Endpoints that can shrink but would fall below SpacingLimitMm.
		/// </summary>
		public int UnsafeCount;

		/// <summary>
		/// OverloadedCount counts this side's links already wider than the threshold; OverloadedMm
		/// adds the endpoint's step once per such link.
		/// </summary>
		public int OverloadedCount;

		public int OverloadedMm;

		public int TotalStepMm;

		public double TotalRequired;

		/// <summary>
		/// True with no blocked endpoints; IsClean also demands no unsafe ones, and ChooseGroup
		/// accepts only clean groups.
		/// </summary>
		public bool IsValid => BlockedCount == 0;

		public bool IsClean
		{
			get
			{
				if (BlockedCount == 0)
				{
					return UnsafeCount == 0;
				}
				return false;
			}
		}
	}

	/// <summary>
	/// Union-find with path compression and union by rank, used to keep only links that join two
	/// separate groups.
	/// </summary>
	private sealed class DisjointSet
	{
		private readonly int[] parent;

		private readonly byte[] rank;

		public DisjointSet(int count)
		{
			parent = new int[count];
			rank = new byte[count];
			for (int i = 0; i < count; i++)
			{
				parent[i] = i;
			}
		}

		/// <summary>
		/// Recursively points every node on the path straight at its root, so repeated lookups stay
		/// short.
		/// </summary>
		public int Find(int index)
		{
			int current = parent[index];
			if (current != index)
			{
				parent[index] = Find(current);
			}
			return parent[index];
		}

		/// <summary>
		/// Returns false when both are already in one set, which SelectSpanningOverlaps reads as
		/// "this link would close a cycle".
		/// </summary>
		public bool Union(int first, int second)
		{
			int firstRoot = Find(first);
			int secondRoot = Find(second);
			if (firstRoot == secondRoot)
			{
				return false;
			}
			// The lower-ranked root goes under the higher one; on equal ranks the first root wins
			// and its rank rises by one.
			if (rank[firstRoot] < rank[secondRoot])
			{
				parent[firstRoot] = secondRoot;
			}
			else if (rank[firstRoot] > rank[secondRoot])
			{
				parent[secondRoot] = firstRoot;
			}
			else
			{
				parent[secondRoot] = firstRoot;
				rank[firstRoot]++;
			}
			return true;
		}
	}

	/// <summary>
	/// Compares every pair once, so cost grows with the square of the segment count.
	/// </summary>
	private static List<RebarOverlap> FindOverlaps(List<RebarSegment> unitZones, float minSharedRatio, float maxStepDifferenceMm)
	{
		List<RebarOverlap> list = new List<RebarOverlap>();
		// The perpendicular gap tolerance has a floor of 0.001 so a zero setting still accepts
		// touching footprints.
		float tolerance = Mathf.Max(0.001f, maxStepDifferenceMm);
		for (int i = 0; i < unitZones.Count; i++)
		{
			RebarSegment first = unitZones[i];
			for (int j = i + 1; j < unitZones.Count; j++)
			{
				RebarSegment second = unitZones[j];
				// Segments on different layers never pair up.
				if (first.Zone.Layer != second.Zone.Layer)
				{
					continue;
				}
				float firstLength = first.MainMax - first.MainMin;
				float secondLength = second.MainMax - second.MainMin;
				float shorterLength = Mathf.Min(firstLength, secondLength);
				// A zero-length segment would make the shared ratio divide by zero, so such pairs
				// are skipped.
				if (!(shorterLength <= 1E-06f))
				{
					float shared = IntervalOverlap(first.MainMin, first.MainMax, second.MainMin, second.MainMax);
					// For example, spans 0..4 and 2..8 share 2 m against a shorter length of 4 m,
					// giving ratio 0.5.
					float ratio = Mathf.Clamp01(shared / shorterLength);
					if (!(ratio + 1E-06f < minSharedRatio))
					{
						RebarSegment lower;
						RebarSegment upper;
						// Orders the pair by perpendicular centre so First is always below Second,
						// which the endpoint sides and GetGap depend on.
						if (first.PerpCenter <= second.PerpCenter)
						{
							lower = first;
							upper = second;
						}
						else
						{
							lower = second;
							upper = first;
						}
						float gap = upper.PerpMin - lower.PerpMax;
						// Keeps pairs whose footprints are at most the tolerance apart or
						// intersect by at most the tolerance.
						if (!(gap > tolerance + 1E-06f) && !(gap < 0f - tolerance - 1E-06f))
						{
							list.Add(new RebarOverlap
							{
								Index = list.Count,
								First = lower,
								Second = upper,
								Gap = gap,
								Overlap = ratio,
								SharedLength = shared
							});
						}
					}
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Pulls one end of the bar in by one step, upper end when fromEnd is true and lower end
	/// otherwise, and writes the result to the zone at once.
	/// </summary>
	private static void ShrinkByStep(RebarSegment segment, bool fromEnd)
	{
		if (segment == null || segment.Zone == null || segment.StepMm <= 0)
		{
			return;
		}
		// StepMm is millimetres and bar coordinates are metres, hence the division by 1000.
		float step = (float)segment.StepMm / 1000f;
		if (fromEnd)
		{
			segment.BarEnd -= step;
		}
		else
		{
			segment.BarStart += step;
		}
		// CoveredMm is recomputed from the new extent but never drops below one step.
		segment.CoveredMm = Mathf.Max(segment.StepMm, GetWidthMm(segment));
		segment.BarPosition = (segment.BarStart + segment.BarEnd) * 0.5f;
		ApplyPerpRange(segment.Zone, segment.BarStart, segment.BarEnd);
	}

	/// <summary>
	/// Builds both facing endpoints of every overlap, keyed by EndpointKey, so links that share a
	/// segment end share one endpoint object.
	/// </summary>
	private static Dictionary<int, RebarEndpoint> BuildEndpoints(List<RebarOverlap> overlaps, float maxGap)
	{
		Dictionary<int, RebarEndpoint> dictionary = new Dictionary<int, RebarEndpoint>();
		for (int i = 0; i < overlaps.Count; i++)
		{
			RebarOverlap overlap = overlaps[i];
			if (overlap != null)
			{
				RebarEndpoint firstEndpoint = GetOrCreateEndpoint(dictionary, overlap.First, true);
				RebarEndpoint secondEndpoint = GetOrCreateEndpoint(dictionary, overlap.Second, false);
				firstEndpoint.Overlaps.Add(overlap);
				secondEndpoint.Overlaps.Add(overlap);
				// Uses the current bar gap, so this reflects positions after packing.
				if (GetGap(overlap) <= maxGap)
				{
					firstEndpoint.NearOverlaps.Add(overlap);
					secondEndpoint.NearOverlaps.Add(overlap);
				}
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Returns the existing endpoint for this segment and side, or creates and stores one.
	/// </summary>
	private static RebarEndpoint GetOrCreateEndpoint(Dictionary<int, RebarEndpoint> endpoints, RebarSegment segment, bool isFirstSide)
	{
		int key = EndpointKey(segment.Index, isFirstSide);
		if (!endpoints.TryGetValue(key, out var value))
		{
			value = new RebarEndpoint
			{
				Segment = segment,
				IsFirstSide = isFirstSide,
				Key = key
			};
			endpoints[key] = value;
		}
		return value;
	}

	/// <summary>
	/// Kruskal-style selection: links are taken in CompareOverlaps order and kept only if they join
	/// two separate sets, so the result is a spanning forest with no cycles, which PackCluster
	/// needs to place each segment exactly once.
	/// </summary>
	private static List<RebarOverlap> SelectSpanningOverlaps(List<RebarSegment> segments, List<RebarOverlap> overlaps)
	{
		// Sorts a copy so the caller's overlap list keeps its original order.
		List<RebarOverlap> list = new List<RebarOverlap>(overlaps);
		list.Sort((RebarOverlap l, RebarOverlap r) => CompareOverlaps(l, r));
		DisjointSet sets = new DisjointSet(segments.Count);
		List<RebarOverlap> selected = new List<RebarOverlap>();
		for (int i = 0; i < list.Count; i++)
		{
			RebarOverlap overlap = list[i];
			if (sets.Union(overlap.First.Index, overlap.Second.Index))
			{
				selected.Add(overlap);
			}
		}
		return selected;
	}

	/// <summary>
	/// Appends a value to the list under a key, creating the list on first use.
	/// </summary>
	private static void AddToIndex(Dictionary<int, List<int>> index, int key, int value)
	{
		if (!index.TryGetValue(key, out var values))
		{
			values = new List<int>();
			index[key] = values;
		}
		values.Add(value);
	}

	/// <summary>
	/// Counts links whose current bar gap is at most maxGap; a null list counts as 0.
	/// </summary>
	private static int CountWithinGap(List<RebarOverlap> overlaps, float maxGap)
	{
		int count = 0;
		if (overlaps == null)
		{
			return count;
		}
		for (int i = 0; i < overlaps.Count; i++)
		{
			RebarOverlap overlap = overlaps[i];
			if (overlap != null && GetGap(overlap) <= maxGap)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Falls back when the axis is close to zero length, so an unset axis does not yield a zero
	/// vector.
	/// </summary>
	private static Vector2 NormalizeOr(Vector2 axis, Vector2 fallback)
	{
		if (axis.sqrMagnitude <= 1E-10f)
		{
			return fallback.normalized;
		}
		return axis.normalized;
	}

	/// <summary>
	/// Checks every endpoint on one side of a cluster; see GroupCheck for the meaning of each
	/// counter.
	/// </summary>
	private static GroupCheck EvaluateGroup(List<RebarEndpoint> endpoints, List<RebarOverlap> overlaps, float maxGap, bool isFirstSide)
	{
		GroupCheck check = new GroupCheck
		{
			IsFirstSide = isFirstSide,
			Endpoints = endpoints ?? new List<RebarEndpoint>()
		};
		for (int i = 0; i < check.Endpoints.Count; i++)
		{
			RebarEndpoint endpoint = check.Endpoints[i];
			if (endpoint == null || endpoint.Segment == null)
			{
				check.BlockedCount++;
				continue;
			}
			RebarSegment segment = endpoint.Segment;
			// CanShrink failing counts as blocked; only a shrinkable but unsafe endpoint counts as
			// unsafe.
			bool safe = CanShrinkSafely(segment);
			if (!CanShrink(segment))
			{
				check.BlockedCount++;
			}
			else if (!safe)
			{
				check.UnsafeCount++;
			}
			check.TotalStepMm += Mathf.Max(0, segment.StepMm);
			check.TotalRequired += ((segment.Zone != null) ? segment.Zone.AsRequiredMax : 0.0);
			// Overloaded links are counted from this endpoint's own overlap list.
			for (int j = 0; j < endpoint.Overlaps.Count; j++)
			{
				RebarOverlap overlap = endpoint.Overlaps[j];
				if (overlap != null && GetGap(overlap) > maxGap)
				{
					check.OverloadedCount++;
					check.OverloadedMm += Mathf.Max(0, segment.StepMm);
				}
			}
		}
		return check;
	}

	/// <summary>
	/// Current distance in metres from the lower bar's upper end to the upper bar's lower end;
	/// negative means the bars overlap. Incomplete links report infinity so every threshold test
	/// treats them as far apart.
	/// </summary>
	private static float GetGap(RebarOverlap overlap)
	{
		if (overlap == null || overlap.First == null || overlap.Second == null)
		{
			return float.PositiveInfinity;
		}
		return overlap.Second.BarStart - overlap.First.BarEnd;
	}

	/// <summary>
	/// Groups links within maxGap into clusters, where two links belong together when they share an
	/// endpoint, meaning the same segment on the same side.
	/// </summary>
	private static List<RebarCluster> FindClusters(List<RebarOverlap> overlaps, Dictionary<int, RebarEndpoint> endpoints, float maxGap)
	{
		List<RebarOverlap> near = new List<RebarOverlap>();
		for (int i = 0; i < overlaps.Count; i++)
		{
			RebarOverlap overlap = overlaps[i];
			if (overlap != null && GetGap(overlap) <= maxGap)
			{
				near.Add(overlap);
			}
		}
		// Maps each endpoint key to the positions in near of the links touching it, so the search
		// can jump between links through a shared end.
		Dictionary<int, List<int>> index = new Dictionary<int, List<int>>();
		for (int j = 0; j < near.Count; j++)
		{
			RebarOverlap link = near[j];
			int firstKey = EndpointKey(link.First.Index, true);
			int secondKey = EndpointKey(link.Second.Index, false);
			AddToIndex(index, firstKey, j);
			AddToIndex(index, secondKey, j);
		}
		List<RebarCluster> clusters = new List<RebarCluster>();
		bool[] visited = new bool[near.Count];
		// Breadth-first search from each unvisited link; visited is set when a link is queued so
		// none is queued twice.
		for (int k = 0; k < near.Count; k++)
		{
			if (visited[k])
			{
				continue;
			}
			RebarCluster cluster = new RebarCluster();
			Queue<int> queue = new Queue<int>();
			HashSet<int> firstKeys = new HashSet<int>();
			HashSet<int> secondKeys = new HashSet<int>();
			queue.Enqueue(k);
			visited[k] = true;
			float offsetSum = 0f;
			float positionSum = 0f;
			int count = 0;
			while (queue.Count > 0)
			{
				int current = queue.Dequeue();
				RebarOverlap link = near[current];
				cluster.Links.Add(link);
				int firstKey = EndpointKey(link.First.Index, true);
				int secondKey = EndpointKey(link.Second.Index, false);
				firstKeys.Add(firstKey);
				secondKeys.Add(secondKey);
				// Adds the midpoint between the two facing bar ends; the totals are averaged into
				// MeanOffset and MeanPosition.
				offsetSum += (link.First.BarEnd + link.Second.BarStart) * 0.5f;
				// Adds the centre of the shared main-axis interval, for example 2..4 for spans
				// 0..4 and 2..8, giving 3.
				positionSum += (Mathf.Max(link.First.MainMin, link.Second.MainMin) + Mathf.Min(link.First.MainMax, link.Second.MainMax)) * 0.5f;
				count++;
				EnqueueLinked(index, firstKey, visited, queue);
				EnqueueLinked(index, secondKey, visited, queue);
			}
			// Keys missing from the endpoint dictionary are dropped rather than added as null.
			foreach (int key in firstKeys)
			{
				RebarEndpoint endpoint = FindEndpoint(endpoints, key);
				if (endpoint != null)
				{
					cluster.FirstEndpoints.Add(endpoint);
				}
			}
			foreach (int key in secondKeys)
			{
				RebarEndpoint endpoint = FindEndpoint(endpoints, key);
				if (endpoint != null)
				{
					cluster.SecondEndpoints.Add(endpoint);
				}
			}
			cluster.MeanOffset = ((count > 0) ? (offsetSum / (float)count) : 0f);
			cluster.MeanPosition = ((count > 0) ? (positionSum / (float)count) : 0f);
			clusters.Add(cluster);
		}
		return clusters;
	}

	/// <summary>
	/// Stricter than CanShrink: the width left after one step must be at least SpacingLimitMm and
	/// at least one step; for width 1000, step 200 and limit 600, 800 remains and the shrink is
	/// safe.
	/// </summary>
	private static bool CanShrinkSafely(RebarSegment segment)
	{
		if (segment == null || segment.Zone == null || segment.StepMm <= 0)
		{
			return false;
		}
		int remaining = GetWidthMm(segment) - segment.StepMm;
		if (remaining >= segment.SpacingLimitMm)
		{
			return remaining >= segment.StepMm;
		}
		return false;
	}

	/// <summary>
	/// Entry point. Zones are changed in place through ApplyPerpRange whatever applyChanges is; the
	/// flag only decides whether the endpoint-shrinking pass runs afterwards.
	/// </summary>
	public static Result SolveLayout(List<RebarZoneData> zones, float minSharedRatio, float maxPerpGap, float minWidthMeters, float maxWidthMeters, bool applyChanges, Action<string> log = null)
	{
		Result result = new Result
		{
			ApplyChanges = applyChanges
		};
		// Null or empty input returns a Result with only ApplyChanges set.
		if (zones == null || zones.Count == 0)
		{
			return result;
		}
		// Negative tolerances and widths are clamped to zero and the ratio to 0..1.
		minSharedRatio = Mathf.Clamp01(minSharedRatio);
		maxPerpGap = Mathf.Max(0f, maxPerpGap);
		minWidthMeters = Mathf.Max(0f, minWidthMeters);
		maxWidthMeters = Mathf.Max(0f, maxWidthMeters);
		List<RebarSegment> segments = new List<RebarSegment>(zones.Count);
		for (int i = 0; i < zones.Count; i++)
		{
			RebarZoneData zone = zones[i];
			// Zones with a non-positive step, width or length are skipped, so later divisions by
			// step are safe.
			if (!IsUsable(zone))
			{
				continue;
			}
			Vector2 mainAxis = NormalizeOr(zone.MainAxis, Vector2.right);
			// Without a perpendicular axis, the main axis turned a quarter turn counter-clockwise
			// is used.
			Vector2 perpAxis = NormalizeOr(zone.PerpAxis, new Vector2(0f - mainAxis.y, mainAxis.x));
			// The plan is the world x/z plane; Vector2.y stands for world z here and in
			// ApplyPerpRange.
			Vector2 center = new Vector2(zone.Center.x, zone.Center.z);
			float mainCenter = Vector2.Dot(center, mainAxis);
			float perpCenter = Vector2.Dot(center, perpAxis);
			// Millimetre length halved and converted to metres, hence the division by 2000.
			float halfLength = Mathf.Max(0f, (float)zone.BaseZoneLengthMm / 2000f);
			float halfWidth = Mathf.Max(0f, (float)zone.BaseZoneWidthMm / 2000f);
			int step = zone.SelectedStepMm;
			int baseWidth = Mathf.Max(1, zone.BaseZoneWidthMm);
			// The small subtraction stops float noise such as 500.0001 from rounding up to 501.
			int minWidthMm = Mathf.Max(0, Mathf.CeilToInt(minWidthMeters * 1000f - 0.001f));
			int minBars = Mathf.Max(1, CeilCount((double)minWidthMm / (double)step));
			// Width is rounded to the nearest whole step count and then raised to the minimum:
			// width 1030 with step 200 gives 5 bars and a 1000 mm span; a 0.5 m minimum gives 3
			// bars, so SpacingLimitMm is 600.
			int bars = RoundCount((double)baseWidth / (double)step);
			bars = Mathf.Max(minBars, bars);
			int span = Mathf.Max(step, bars * step);
			int spacingLimit = Mathf.Max(step, minBars * step);
			// A width cap at or below 1e-6 m means no cap.
			int maxOffset = ((maxWidthMeters > 1E-06f) ? Mathf.Max(1, Mathf.RoundToInt(maxWidthMeters * 1000f)) : 0);
			float halfSpan = (float)span / 2000f;
			RebarSegment segment = new RebarSegment
			{
				Index = segments.Count,
				Zone = zone,
				MainCenter = mainCenter,
				PerpCenter = perpCenter,
				MainMin = mainCenter - halfLength,
				MainMax = mainCenter + halfLength,
				PerpMin = perpCenter - halfWidth,
				PerpMax = perpCenter + halfWidth,
				BaseWidthMm = baseWidth,
				StepMm = step,
				SpacingLimitMm = spacingLimit,
				TotalSpanMm = span,
				CoveredMm = span,
				MaxOffsetMm = maxOffset,
				BarPosition = perpCenter,
				BarStart = perpCenter - halfSpan,
				BarEnd = perpCenter + halfSpan
			};
			segments.Add(segment);
			// A span that is not equal to the original width means the width was rounded to whole
			// steps.
			if (span != baseWidth)
			{
				result.WidthChangedZones++;
				log?.Invoke(string.Format(Localization.StringTable.dgn(), zone.Id, baseWidth, span) + string.Format(Localization.StringTable.dgo(), step, bars));
			}
		}
		if (segments.Count == 0)
		{
			return result;
		}
		List<RebarOverlap> overlaps = FindOverlaps(segments, minSharedRatio, maxPerpGap);
		result.OverlapCount = overlaps.Count;
		// Only the spanning-forest links drive grouping and packing; the full overlap list is kept
		// for reporting and endpoint resolution.
		List<RebarOverlap> selected = SelectSpanningOverlaps(segments, overlaps);
		result.SelectedOverlapCount = selected.Count;
		List<List<RebarSegment>> groups = FindConnectedGroups(segments, selected);
		HashSet<int> packed = new HashSet<int>();
		HashSet<int> grown = new HashSet<int>();
		for (int j = 0; j < groups.Count; j++)
		{
			List<RebarSegment> group = groups[j];
			// FindConnectedGroups returns only groups of two or more, so this guard only repeats
			// that rule.
			if (group == null || group.Count < 2)
			{
				continue;
			}
			// The target is the union of the members' original footprints in millimetres.
			float perpMin = float.PositiveInfinity;
			float perpMax = float.NegativeInfinity;
			for (int k = 0; k < group.Count; k++)
			{
				perpMin = Mathf.Min(perpMin, group[k].PerpMin);
				perpMax = Mathf.Max(perpMax, group[k].PerpMax);
			}
			float groupCenter = (perpMin + perpMax) * 0.5f;
			float groupWidth = perpMax - perpMin;
			int targetMm = Mathf.Max(1, Mathf.CeilToInt(groupWidth * 1000f - 0.001f));
			int iteration = 0;
			// Alternates packing and growing for at most 128 rounds; packing first places the bars
			// at their current widths before the span is measured.
			while (iteration++ < 128)
			{
				PackCluster(group, selected, groupCenter);
				GetBounds(group, out var start, out var end);
				int coveredMm = Mathf.Max(1, Mathf.RoundToInt((end - start) * 1000f));
				// Allows 1 mm of rounding shortfall before calling the target met.
				if (coveredMm + 1 >= targetMm)
				{
					break;
				}
				// Only a member at either outer edge of the packed block is grown first; growing
				// it and packing again widens the whole block by one step.
				RebarSegment candidate = PickGrowCandidate(group, start, end);
				if (candidate == null || candidate.StepMm <= 0)
				{
					break;
				}
				candidate.CoveredMm += candidate.StepMm;
				result.GrowCount++;
				grown.Add(candidate.Index);
				log?.Invoke(string.Format(Localization.StringTable.dgp(), candidate.Zone.Id, candidate.StepMm) + string.Format(Localization.StringTable.dgq(), candidate.CoveredMm, coveredMm, targetMm));
			}
			// Repacks after the loop so a growth in the last permitted round is placed before the
			// final bounds are read.
			PackCluster(group, selected, groupCenter);
			for (int l = 0; l < group.Count; l++)
			{
				RebarSegment member = group[l];
				packed.Add(member.Index);
			}
			GetBounds(group, out var finalStart, out var finalEnd);
			result.ClusterCount++;
			result.ClusteredBarCount += group.Count;
			log?.Invoke(string.Format(Localization.StringTable.dgr(), group.Count, targetMm) + string.Format(Localization.StringTable.dgs(), Mathf.RoundToInt((finalEnd - finalStart) * 1000f)) + Localization.StringTable.dgt() + string.Join(Localization.StringTable.jp(), group.ConvertAll((RebarSegment item) => (item.Zone != null) ? item.Zone.Id : Localization.StringTable.dfs())));
		}
		result.ShiftedBarCount = grown.Count;
		for (int m = 0; m < segments.Count; m++)
		{
			RebarSegment segment = segments[m];
			// Segments outside any group keep their own centre, with a span of CoveredMm.
			if (!packed.Contains(segment.Index))
			{
				float halfCovered = (float)segment.CoveredMm / 2000f;
				segment.BarStart = segment.PerpCenter - halfCovered;
				segment.BarEnd = segment.PerpCenter + halfCovered;
				segment.BarPosition = segment.PerpCenter;
			}
			// Writes every segment's bar extent into its zone; the remainder check below therefore
			// reads the width just written.
			ApplyPerpRange(segment.Zone, segment.BarStart, segment.BarEnd);
			// Only logged and counted; the span is not reduced to the cap.
			if (segment.MaxOffsetMm > 0 && segment.CoveredMm > segment.MaxOffsetMm)
			{
				result.OverLimitBars++;
				log?.Invoke(string.Format(Localization.StringTable.dgu(), segment.Zone.Id, segment.CoveredMm) + string.Format(Localization.StringTable.dgv(), segment.MaxOffsetMm));
			}
			// Reports a width that is not a whole number of steps, for example 1030 mm with step
			// 200 leaves 30.
			int remainder = ((segment.StepMm > 0) ? (segment.Zone.BaseZoneWidthMm % segment.StepMm) : 0);
			if (remainder != 0)
			{
				result.RemainderBars++;
				log?.Invoke(string.Format(Localization.StringTable.dgw(), segment.Zone.Id, segment.Zone.BaseZoneWidthMm) + string.Format(Localization.StringTable.dgx(), segment.StepMm, remainder));
			}
		}
		for (int n = 0; n < selected.Count; n++)
		{
			RebarOverlap overlap = selected[n];
			float gap = overlap.Second.BarStart - overlap.First.BarEnd;
			log?.Invoke(Localization.StringTable.dgy() + overlap.First.Zone.Id + Localization.StringTable.cwk() + overlap.Second.Zone.Id + Localization.StringTable.ctl() + string.Format(Localization.StringTable.dgz(), gap * 1000f, overlap.Overlap * 100f));
		}
		HashSet<int> selectedIndices = new HashSet<int>();
		for (int p = 0; p < selected.Count; p++)
		{
			selectedIndices.Add(selected[p].Index);
		}
		// Unselected overlaps are logged only when their bar gap exceeds 15 mm either way.
		for (int q = 0; q < overlaps.Count; q++)
		{
			RebarOverlap overlap = overlaps[q];
			if (!selectedIndices.Contains(overlap.Index))
			{
				float gap = overlap.Second.BarStart - overlap.First.BarEnd;
				if (Mathf.Abs(gap) > 0.015f)
				{
					log?.Invoke(Localization.StringTable.dha() + overlap.First.Zone.Id + Localization.StringTable.cwk() + overlap.Second.Zone.Id + Localization.StringTable.ctl() + string.Format(Localization.StringTable.dgz(), gap * 1000f, overlap.Overlap * 100f));
				}
			}
		}
		if (applyChanges)
		{
			ResolveEndpoints(selected, overlaps, result, log);
		}
		return result;
	}

	/// <summary>
	/// A zone is usable only if it exists and has positive step, width and length.
	/// </summary>
	private static bool IsUsable(RebarZoneData zone)
	{
		if (zone == null)
		{
			return false;
		}
		if (zone.SelectedStepMm <= 0)
		{
			return false;
		}
		if (zone.BaseZoneWidthMm <= 0)
		{
			return false;
		}
		if (zone.BaseZoneLengthMm <= 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Rebuilds the zone's geometry from a new perpendicular extent: the main-axis position and
	/// world y are kept, the centre moves to the middle of the range, and width, area and the x/z
	/// bounding box are recomputed.
	/// </summary>
	private static void ApplyPerpRange(RebarZoneData zone, float perpMin, float perpMax)
	{
		Vector2 mainAxis = NormalizeOr(zone.MainAxis, Vector2.right);
		Vector2 perpAxis = NormalizeOr(zone.PerpAxis, new Vector2(0f - mainAxis.y, mainAxis.x));
		float mainCenter = Vector2.Dot(new Vector2(zone.Center.x, zone.Center.z), mainAxis);
		float perpCenter = (perpMin + perpMax) * 0.5f;
		Vector2 center = mainAxis * mainCenter + perpAxis * perpCenter;
		float width = Mathf.Max(0f, perpMax - perpMin);
		// The millimetre width is at least 1 even when the range is empty.
		int widthMm = Mathf.Max(1, Mathf.RoundToInt(width * 1000f));
		zone.Center = new Vector3(center.x, zone.Center.y, center.y);
		zone.WidthMeters = width;
		zone.VisualWidthMeters = width;
		zone.BaseZoneWidthMm = widthMm;
		zone.VisualZoneWidthMm = widthMm;
		zone.PerpMin = perpMin;
		zone.PerpMax = perpMax;
		zone.AreaMeters2 = Mathf.Max(0f, zone.VisualLengthMeters) * width;
		// The corners use the zone's own MainMin and MainMax, and their min and max give the
		// axis-aligned box of the possibly rotated rectangle.
		Vector2 corner1 = mainAxis * zone.MainMin + perpAxis * perpMin;
		Vector2 corner2 = mainAxis * zone.MainMin + perpAxis * perpMax;
		Vector2 corner3 = mainAxis * zone.MainMax + perpAxis * perpMax;
		Vector2 corner4 = mainAxis * zone.MainMax + perpAxis * perpMin;
		zone.XMin = Mathf.Min(corner1.x, corner2.x, corner3.x, corner4.x);
		zone.XMax = Mathf.Max(corner1.x, corner2.x, corner3.x, corner4.x);
		zone.ZMin = Mathf.Min(corner1.y, corner2.y, corner3.y, corner4.y);
		zone.ZMax = Mathf.Max(corner1.y, corner2.y, corner3.y, corner4.y);
	}

	/// <summary>
	/// Ranks grow candidates: smaller step first, then larger AsRequiredMax, then lower
	/// perpendicular centre.
	/// </summary>
	private static bool IsBetterGrowCandidate(RebarSegment candidate, RebarSegment current)
	{
		if (candidate.StepMm != current.StepMm)
		{
			return candidate.StepMm < current.StepMm;
		}
		double candidateRequired = ((candidate.Zone != null) ? candidate.Zone.AsRequiredMax : 0.0);
		double currentRequired = ((current.Zone != null) ? current.Zone.AsRequiredMax : 0.0);
		if (Math.Abs(candidateRequired - currentRequired) > 1E-09)
		{
			return candidateRequired > currentRequired;
		}
		return candidate.PerpCenter < current.PerpCenter;
	}

	/// <summary>
	/// Rounds half up, and returns 0 for zero or negative input.
	/// </summary>
	private static int RoundCount(double value)
	{
		if (value <= 0.0)
		{
			return 0;
		}
		return (int)Math.Floor(value + 0.5);
	}

	/// <summary>
	/// Only a side whose check is clean can be chosen; if both are, the one CompareGroups ranks
	/// lower wins, and null means neither side is usable.
	/// </summary>
	private static GroupCheck ChooseGroup(GroupCheck first, GroupCheck second)
	{
		bool firstClean = first != null && first.IsClean;
		bool secondClean = second != null && second.IsClean;
		if (firstClean && !secondClean)
		{
			return first;
		}
		if (!firstClean && secondClean)
		{
			return second;
		}
		if (firstClean && secondClean)
		{
			if (CompareGroups(first, second) > 0)
			{
				return second;
			}
			return first;
		}
		return null;
	}

	/// <summary>
	/// Length of the intersection of two intervals, 0 when they do not meet.
	/// </summary>
	private static float IntervalOverlap(float minA, float maxA, float minB, float maxB)
	{
		return Mathf.Max(0f, Mathf.Min(maxA, maxB) - Mathf.Max(minA, minB));
	}

	/// <summary>
	/// Returns the first link, in list order, whose current bar gap is at most maxGap, or null.
	/// </summary>
	private static RebarOverlap FindFirstWithinGap(List<RebarOverlap> overlaps, float maxGap)
	{
		if (overlaps == null)
		{
			return null;
		}
		for (int i = 0; i < overlaps.Count; i++)
		{
			RebarOverlap overlap = overlaps[i];
			if (overlap != null && GetGap(overlap) <= maxGap)
			{
				return overlap;
			}
		}
		return null;
	}

	/// <summary>
	/// With useBars false the extent is rebuilt from BarPosition and CoveredMm, which PackCluster
	/// needs before BarStart and BarEnd are updated. An empty list leaves start at +infinity and
	/// end at -infinity.
	/// </summary>
	private static void GetBounds(List<RebarSegment> segments, out float start, out float end, bool useBars = true)
	{
		start = float.PositiveInfinity;
		end = float.NegativeInfinity;
		for (int i = 0; i < segments.Count; i++)
		{
			RebarSegment segment = segments[i];
			float segmentStart;
			float segmentEnd;
			if (useBars)
			{
				segmentStart = segment.BarStart;
				segmentEnd = segment.BarEnd;
			}
			else
			{
				float halfCovered = (float)segment.CoveredMm / 2000f;
				segmentStart = segment.BarPosition - halfCovered;
				segmentEnd = segment.BarPosition + halfCovered;
			}
			start = Mathf.Min(start, segmentStart);
			end = Mathf.Max(end, segmentEnd);
		}
	}

	private static RebarEndpoint FindEndpoint(Dictionary<int, RebarEndpoint> endpoints, int key)
	{
		if (endpoints == null)
		{
			return null;
		}
		endpoints.TryGetValue(key, out var value);
		return value;
	}

	/// <summary>
	/// Places a group's bars edge to edge along the tree of inner links and then shifts the block
	/// so its middle lies at center.
	/// </summary>
	private static void PackCluster(List<RebarSegment> group, List<RebarOverlap> links, float center)
	{
		HashSet<int> members = new HashSet<int>();
		for (int i = 0; i < group.Count; i++)
		{
			members.Add(group[i].Index);
		}
		// Only links with both ends inside the group are used.
		List<RebarOverlap> inner = new List<RebarOverlap>();
		for (int j = 0; j < links.Count; j++)
		{
			RebarOverlap link = links[j];
			if (members.Contains(link.First.Index) && members.Contains(link.Second.Index))
			{
				inner.Add(link);
			}
		}
		Dictionary<int, List<RebarOverlap>> adjacency = new Dictionary<int, List<RebarOverlap>>();
		for (int k = 0; k < group.Count; k++)
		{
			adjacency[group[k].Index] = new List<RebarOverlap>();
		}
		for (int l = 0; l < inner.Count; l++)
		{
			RebarOverlap link = inner[l];
			adjacency[link.First.Index].Add(link);
			adjacency[link.Second.Index].Add(link);
		}
		// The member whose original centre is nearest the target centre is the anchor; ties keep
		// the earlier one.
		RebarSegment root = group[0];
		float bestDistance = Mathf.Abs(root.PerpCenter - center);
		for (int m = 1; m < group.Count; m++)
		{
			float distance = Mathf.Abs(group[m].PerpCenter - center);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				root = group[m];
			}
		}
		HashSet<int> placed = new HashSet<int>();
		Queue<RebarSegment> queue = new Queue<RebarSegment>();
		root.BarPosition = root.PerpCenter;
		placed.Add(root.Index);
		queue.Enqueue(root);
		while (queue.Count > 0)
		{
			RebarSegment current = queue.Dequeue();
			List<RebarOverlap> currentLinks = adjacency[current.Index];
			for (int n = 0; n < currentLinks.Count; n++)
			{
				RebarOverlap link = currentLinks[n];
				RebarSegment neighbour = ((link.First.Index == current.Index) ? link.Second : link.First);
				if (placed.Contains(neighbour.Index))
				{
					continue;
				}
				// Centres are half of each span apart so the bars touch: spans of 600 and 400 mm
				// give an offset of 0.5 m.
				float offset = ((float)current.CoveredMm + (float)neighbour.CoveredMm) / 2000f;
				// First is the lower segment, so a neighbour reached from First is placed above
				// and one reached from Second below.
				if (link.First.Index == current.Index)
				{
					neighbour.BarPosition = current.BarPosition + offset;
				}
				else
				{
					neighbour.BarPosition = current.BarPosition - offset;
				}
				placed.Add(neighbour.Index);
				queue.Enqueue(neighbour);
			}
		}
		// Members not reached through the links stay at their own centre.
		for (int p = 0; p < group.Count; p++)
		{
			RebarSegment segment = group[p];
			if (!placed.Contains(segment.Index))
			{
				segment.BarPosition = segment.PerpCenter;
			}
		}
		GetBounds(group, out var start, out var end, false);
		float middle = (start + end) * 0.5f;
		// For example, bars spanning -0.3..0.7 with center 0.1 have middle 0.2, so every bar moves
		// by -0.1.
		float shift = center - middle;
		for (int q = 0; q < group.Count; q++)
		{
			RebarSegment segment = group[q];
			segment.BarPosition += shift;
			float halfCovered = (float)segment.CoveredMm / 2000f;
			segment.BarStart = segment.BarPosition - halfCovered;
			segment.BarEnd = segment.BarPosition + halfCovered;
		}
	}

	/// <summary>
	/// Gives each segment two distinct keys: index 3 maps to 7 for its first side and 6 for its
	/// second.
	/// </summary>
	private static int EndpointKey(int index, bool isFirstSide)
	{
		return index * 2 + (isFirstSide ? 1 : 0);
	}

	/// <summary>
	/// Prefers members whose bar end lies within 2 mm of the block's outer bounds, and falls back
	/// to any member with a positive step.
	/// </summary>
	private static RebarSegment PickGrowCandidate(List<RebarSegment> group, float start, float end)
	{
		RebarSegment best = null;
		for (int i = 0; i < group.Count; i++)
		{
			RebarSegment segment = group[i];
			if (segment != null && segment.StepMm > 0)
			{
				bool atStart = Mathf.Abs(segment.BarStart - start) <= 0.002f;
				bool atEnd = Mathf.Abs(segment.BarEnd - end) <= 0.002f;
				if ((atStart || atEnd) && (best == null || IsBetterGrowCandidate(segment, best)))
				{
					best = segment;
				}
			}
		}
		if (best == null)
		{
			for (int j = 0; j < group.Count; j++)
			{
				RebarSegment segment = group[j];
				if (segment != null && segment.StepMm > 0 && (best == null || IsBetterGrowCandidate(segment, best)))
				{
					best = segment;
				}
			}
		}
		return best;
	}

	/// <summary>
	/// Queues every unvisited link recorded under the key and marks it visited.
	/// </summary>
	private static void EnqueueLinked(Dictionary<int, List<int>> index, int key, bool[] visited, Queue<int> queue)
	{
		if (!index.TryGetValue(key, out var values))
		{
			return;
		}
		for (int i = 0; i < values.Count; i++)
		{
			int value = values[i];
			if (!visited[value])
			{
				visited[value] = true;
				queue.Enqueue(value);
			}
		}
	}

	/// <summary>
	/// Ceiling with a 1e-9 allowance so values a hair above a whole number do not round up;
	/// non-positive input gives 0.
	/// </summary>
	private static int CeilCount(double value)
	{
		if (value <= 0.0)
		{
			return 0;
		}
		return (int)Math.Ceiling(value - 1E-09);
	}

	/// <summary>
	/// True when the width left after removing one step is still at least one step, so width must
	/// be at least two steps.
	/// </summary>
	private static bool CanShrink(RebarSegment segment)
	{
		if (segment == null || segment.Zone == null || segment.StepMm <= 0)
		{
			return false;
		}
		return GetWidthMm(segment) - segment.StepMm >= segment.StepMm;
	}

	/// <summary>
	/// Per-segment list of incident links, indexed by segment Index.
	/// </summary>
	private static List<RebarOverlap>[] BuildAdjacency(int count, List<RebarOverlap> overlaps)
	{
		List<RebarOverlap>[] adjacency = new List<RebarOverlap>[count];
		for (int i = 0; i < count; i++)
		{
			adjacency[i] = new List<RebarOverlap>();
		}
		for (int j = 0; j < overlaps.Count; j++)
		{
			RebarOverlap overlap = overlaps[j];
			adjacency[overlap.First.Index].Add(overlap);
			adjacency[overlap.Second.Index].Add(overlap);
		}
		return adjacency;
	}

	/// <summary>
	/// Orders sides by fewer overloaded millimetres, then smaller total step, fewer endpoints and
	/// smaller total required area; on a full tie the first side ranks lower and so wins.
	/// </summary>
	private static int CompareGroups(GroupCheck first, GroupCheck second)
	{
		int result = first.OverloadedMm.CompareTo(second.OverloadedMm);
		if (result != 0)
		{
			return result;
		}
		result = first.TotalStepMm.CompareTo(second.TotalStepMm);
		if (result != 0)
		{
			return result;
		}
		result = first.Endpoints.Count.CompareTo(second.Endpoints.Count);
		if (result != 0)
		{
			return result;
		}
		result = first.TotalRequired.CompareTo(second.TotalRequired);
		if (result != 0)
		{
			return result;
		}
		if (first.IsFirstSide == second.IsFirstSide)
		{
			return 0;
		}
		if (!first.IsFirstSide)
		{
			return 1;
		}
		return -1;
	}

	/// <summary>
	/// Breadth-first search over the given links; segments without any link are skipped, so single
	/// segments never form a group.
	/// </summary>
	private static List<List<RebarSegment>> FindConnectedGroups(List<RebarSegment> segments, List<RebarOverlap> overlaps)
	{
		List<RebarOverlap>[] adjacency = BuildAdjacency(segments.Count, overlaps);
		bool[] visited = new bool[segments.Count];
		List<List<RebarSegment>> groups = new List<List<RebarSegment>>();
		for (int i = 0; i < segments.Count; i++)
		{
			if (visited[i] || adjacency[i].Count == 0)
			{
				continue;
			}
			List<RebarSegment> group = new List<RebarSegment>();
			Queue<int> queue = new Queue<int>();
			queue.Enqueue(i);
			visited[i] = true;
			while (queue.Count > 0)
			{
				int current = queue.Dequeue();
				group.Add(segments[current]);
				for (int j = 0; j < adjacency[current].Count; j++)
				{
					RebarOverlap overlap = adjacency[current][j];
					int other = ((overlap.First.Index == current) ? overlap.Second.Index : overlap.First.Index);
					if (!visited[other])
					{
						visited[other] = true;
						queue.Enqueue(other);
					}
				}
			}
			if (group.Count >= 2)
			{
				groups.Add(group);
			}
		}
		return groups;
	}

	/// <summary>
	/// Opens gaps at facing bar ends that sit within 15 mm of each other, one step at a time and
	/// one cluster at a time.
	/// </summary>
	private static void ResolveEndpoints(List<RebarOverlap> selected, List<RebarOverlap> overlaps, Result result, Action<string> log)
	{
		if (overlaps == null || overlaps.Count == 0)
		{
			return;
		}
		// 0.015 m (15 mm) is the threshold used throughout this method for a link that still needs
		// opening.
		Dictionary<int, RebarEndpoint> endpoints = BuildEndpoints(overlaps, 0.015f);
		List<RebarCluster> clusters = FindClusters(overlaps, endpoints, 0.015f);
		for (int i = 0; i < overlaps.Count; i++)
		{
			RebarOverlap overlap = overlaps[i];
			if (overlap != null && GetGap(overlap) > 0.015f)
			{
				result.ExcessOverlapCount++;
			}
		}
		// Clusters run in order of MeanOffset, then MeanPosition, then link count.
		clusters.Sort((RebarCluster l, RebarCluster r) => CompareClusters(l, r));
		result.FoundClusters = clusters.Count;
		result.TotalEndpoints = 0;
		for (int j = 0; j < clusters.Count; j++)
		{
			result.TotalEndpoints += clusters[j].Links.Count;
		}
		HashSet<int> adjusted = new HashSet<int>();
		for (int k = 0; k < clusters.Count; k++)
		{
			RebarCluster cluster = clusters[k];
			if (cluster == null || cluster.Links.Count == 0)
			{
				continue;
			}
			// Recounted per cluster because shrinking in an earlier cluster can move a segment
			// shared with this one.
			int closed = CountWithinGap(cluster.Links, 0.015f);
			if (closed == 0)
			{
				result.SkippedBars += cluster.Links.Count;
				continue;
			}
			GroupCheck firstCheck = EvaluateGroup(cluster.FirstEndpoints, overlaps, 0.015f, true);
			GroupCheck secondCheck = EvaluateGroup(cluster.SecondEndpoints, overlaps, 0.015f, false);
			GroupCheck chosen = ChooseGroup(firstCheck, secondCheck);
			// With neither side clean, every still-near link in the cluster counts as unresolved
			// and failed.
			if (chosen == null || !chosen.IsValid)
			{
				int unresolved = CountWithinGap(cluster.Links, 0.015f);
				result.UnresolvedCount += unresolved;
				result.FailedAdjustments += unresolved;
				log?.Invoke(string.Format(Localization.StringTable.dmk(), unresolved) + string.Format(Localization.StringTable.dml(), firstCheck.BlockedCount, secondCheck.BlockedCount) + Localization.StringTable.dmm());
				continue;
			}
			string side = (chosen.IsFirstSide ? Localization.StringTable.dmo() : Localization.StringTable.dmn());
			log?.Invoke(string.Format(Localization.StringTable.dmp(), k + 1, cluster.Links.Count, closed) + string.Format(Localization.StringTable.dmq(), side, chosen.Endpoints.Count, chosen.TotalStepMm) + string.Format(Localization.StringTable.dmr(), chosen.OverloadedCount));
			// First pass: each endpoint on the chosen side that can still shrink safely gives up
			// one step; the others are left alone.
			for (int l = 0; l < chosen.Endpoints.Count; l++)
			{
				RebarEndpoint endpoint = chosen.Endpoints[l];
				if (endpoint != null && endpoint.Segment != null && endpoint.Segment.Zone != null)
				{
					RebarSegment segment = endpoint.Segment;
					int before = GetWidthMm(segment);
					if (CanShrinkSafely(segment))
					{
						ShrinkByStep(segment, endpoint.IsFirstSide);
						int after = GetWidthMm(segment);
						result.AppliedAdjustments++;
						adjusted.Add(segment.Index);
						log?.Invoke(Localization.StringTable.dms() + segment.Zone.Id + Localization.StringTable.dmt() + (endpoint.IsFirstSide ? Localization.StringTable.dmv() : Localization.StringTable.dmu()) + Localization.StringTable.ctl() + string.Format(Localization.StringTable.dmw(), segment.StepMm, before, after) + string.Format(Localization.StringTable.dmx(), endpoint.NearOverlaps.Count));
					}
				}
			}
			// Up to 8 more single-step shrinks, each aimed at the first link still within 15 mm,
			// trying the chosen side first and the other side second.
			for (int m = 0; m < 8; m++)
			{
				RebarOverlap pending = FindFirstWithinGap(cluster.Links, 0.015f);
				if (pending == null)
				{
					break;
				}
				RebarEndpoint preferred = (chosen.IsFirstSide ? FindEndpoint(endpoints, EndpointKey(pending.First.Index, true)) : FindEndpoint(endpoints, EndpointKey(pending.Second.Index, false)));
				RebarEndpoint alternative = (chosen.IsFirstSide ? FindEndpoint(endpoints, EndpointKey(pending.Second.Index, false)) : FindEndpoint(endpoints, EndpointKey(pending.First.Index, true)));
				RebarEndpoint target = null;
				if (preferred != null && CanShrinkSafely(preferred.Segment))
				{
					target = preferred;
				}
				else if (alternative != null && CanShrinkSafely(alternative.Segment))
				{
					target = alternative;
				}
				// When neither end of the pending link can shrink safely, it is recorded as
				// unresolved and the cluster stops.
				if (target == null)
				{
					result.UnresolvedCount++;
					result.FailedAdjustments++;
					log?.Invoke(Localization.StringTable.dmy() + pending.First.Zone.Id + Localization.StringTable.cwk() + pending.Second.Zone.Id + Localization.StringTable.ctl() + string.Format(Localization.StringTable.dmz(), GetGap(pending) * 1000f));
					break;
				}
				RebarSegment segment = target.Segment;
				int before = GetWidthMm(segment);
				ShrinkByStep(segment, target.IsFirstSide);
				int after = GetWidthMm(segment);
				result.AppliedAdjustments++;
				result.EndpointAdjustments++;
				adjusted.Add(segment.Index);
				log?.Invoke(Localization.StringTable.dna() + segment.Zone.Id + Localization.StringTable.dmt() + (target.IsFirstSide ? Localization.StringTable.dmv() : Localization.StringTable.dmu()) + Localization.StringTable.ctl() + string.Format(Localization.StringTable.dmw(), segment.StepMm, before, after) + string.Format(Localization.StringTable.dnb(), pending.First.Zone.Id, pending.Second.Zone.Id, GetGap(pending) * 1000f));
			}
			// Links still within 15 mm count as failed; the rest are added to SkippedBars.
			int remaining = CountWithinGap(cluster.Links, 0.015f);
			result.SkippedBars += Mathf.Max(0, cluster.Links.Count - remaining);
			if (remaining > 0)
			{
				result.FailedAdjustments += remaining;
				log?.Invoke(string.Format(Localization.StringTable.dnc(), k + 1, remaining, cluster.Links.Count));
			}
		}
		result.AdjustedBarCount = adjusted.Count;
		// Logs every overlap with its final bar gap and whether it is still within 15 mm.
		for (int n = 0; n < overlaps.Count; n++)
		{
			RebarOverlap overlap = overlaps[n];
			if (overlap != null)
			{
				float gap = GetGap(overlap);
				log?.Invoke(Localization.StringTable.dnd() + overlap.First.Zone.Id + Localization.StringTable.cwk() + overlap.Second.Zone.Id + Localization.StringTable.ctl() + string.Format(Localization.StringTable.dgz(), gap * 1000f, overlap.Overlap * 100f) + ((gap <= 0.015f) ? Localization.StringTable.dne() : Localization.StringTable.hf()));
			}
		}
	}

	/// <summary>
	/// Current bar extent in whole millimetres, at least 0.
	/// </summary>
	private static int GetWidthMm(RebarSegment segment)
	{
		if (segment == null)
		{
			return 0;
		}
		return Mathf.Max(0, Mathf.RoundToInt((segment.BarEnd - segment.BarStart) * 1000f));
	}

	/// <summary>
	/// Smallest absolute footprint gap first, then higher shared ratio, then longer shared length,
	/// then original index, so the sort is deterministic.
	/// </summary>
	private static int CompareOverlaps(RebarOverlap first, RebarOverlap second)
	{
		float firstGap = Mathf.Abs(first.Gap);
		float secondGap = Mathf.Abs(second.Gap);
		int result = firstGap.CompareTo(secondGap);
		if (result != 0)
		{
			return result;
		}
		result = second.Overlap.CompareTo(first.Overlap);
		if (result != 0)
		{
			return result;
		}
		result = second.SharedLength.CompareTo(first.SharedLength);
		if (result != 0)
		{
			return result;
		}
		return first.Index.CompareTo(second.Index);
	}

	/// <summary>
	/// Orders clusters by mean facing-end offset, then mean main-axis position, then link count.
	/// </summary>
	private static int CompareClusters(RebarCluster first, RebarCluster second)
	{
		int result = first.MeanOffset.CompareTo(second.MeanOffset);
		if (result != 0)
		{
			return result;
		}
		result = first.MeanPosition.CompareTo(second.MeanPosition);
		if (result != 0)
		{
			return result;
		}
		return first.Links.Count.CompareTo(second.Links.Count);
	}
}
