/*
 * Stores Revit family symbols under a composite text key built from a rebar family kind and a
 * concrete class, so one symbol can be looked up per kind and class pair. Add and Get use the same
 * BuildKey, so a kind and class stored by Add are found again by Get. The query members instead
 * scan by kind alone, drop nulls and merge entries that point at the same Revit element id. The
 * same symbol can therefore sit under several concrete classes but is returned only once when
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using SmartRebar.Models;

namespace SmartRebar.Services
{
    public sealed class A101FamilyCatalog
    {
        /// <summary>
        /// Keys have the form "kind|class", for example kind 2 with class 25 gives "2|25"; the
        /// comparer ignores case, though the keys hold only digits and the pipe.
        /// </summary>
        private readonly Dictionary<string, FamilySymbol> _symbols =
            new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null symbol is ignored, and adding the same kind and class again replaces the earlier
        /// symbol.
        /// </summary>
        public void Add(A101RebarFamilyKind kind, int concreteClass, FamilySymbol symbol)
        {
            if (symbol == null) return;
            _symbols[BuildKey(kind, concreteClass)] = symbol;
        }

        /// <summary>
        /// Returns null when nothing was added for that kind and class.
        /// </summary>
        public FamilySymbol Get(A101RebarFamilyKind kind, int concreteClass)
        {
            FamilySymbol symbol;
            _symbols.TryGetValue(BuildKey(kind, concreteClass), out symbol);
            return symbol;
        }

        public IEnumerable<FamilySymbol> Symbols
        {
            get
            {
                return _symbols.Values
                    .Where(x => x != null)
                    .Distinct(new ElementIdFamilySymbolComparer());
            }
        }

        public IEnumerable<FamilySymbol> GetSymbols(A101RebarFamilyKind kind)
        {
            // The trailing pipe keeps kind 1 from matching keys of kind 12: "12|25" does not start
            // with "1|".
            var prefix = ((int)kind).ToString(CultureInfo.InvariantCulture) + "|";

            return _symbols
                .Where(x => x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Value)
                .Where(x => x != null)
                .Distinct(new ElementIdFamilySymbolComparer());
        }

        /// <summary>
        /// Orders by symbol name so the pick does not depend on insertion order; returns null when
        /// the kind has no symbols.
        /// </summary>
        public FamilySymbol GetFirst(A101RebarFamilyKind kind)
        {
            return GetSymbols(kind)
                .OrderBy(x => x.Name)
                .FirstOrDefault();
        }

        private static string BuildKey(A101RebarFamilyKind kind, int concreteClass)
        {
            return ((int)kind).ToString(CultureInfo.InvariantCulture)
                + "|"
                + concreteClass.ToString(CultureInfo.InvariantCulture);
        }

        private sealed class ElementIdFamilySymbolComparer : IEqualityComparer<FamilySymbol>
        {
            public bool Equals(FamilySymbol x, FamilySymbol y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return x.Id == y.Id;
            }

            /// <summary>
            /// Hashes the integer element id so that symbols with equal ids land in the same
            /// bucket; null gives 0.
            /// </summary>
            public int GetHashCode(FamilySymbol obj)
            {
                return obj?.Id?.IntegerValue ?? 0;
            }
        }
    }
}
