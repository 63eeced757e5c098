// Stand-in for the image library's tuple type: numbers, strings and handles, with the
// conversions, indexing, arithmetic and comparisons that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HalconDotNet
{
    [Serializable]
    public class HTuple
    {
        readonly List<object> values;

        public HTuple() { values = new List<object>(); }

        internal HTuple(IEnumerable<object> items) { values = items.ToList(); }

        internal static HTuple Of(params object[] items) => new HTuple(items);

        internal static HTuple Of(IEnumerable<double> items) => new HTuple(items.Cast<object>());

        public int Length => values.Count;

        public int TupleLength() => values.Count;

        /// <summary>Writing past the end grows the tuple, filling the gap with 0.</summary>
        public HTuple this[int index]
        {
            get => Of(values[index]);
            set
            {
                while (values.Count <= index) values.Add(0);
                values[index] = value.values[0];
            }
        }

        public double D => Convert.ToDouble(values[0], CultureInfo.InvariantCulture);

        public int I => Convert.ToInt32(values[0], CultureInfo.InvariantCulture);

        public string S => Convert.ToString(values[0], CultureInfo.InvariantCulture);

        internal object O => values[0];

        internal double[] DArr => values.Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();

        public static implicit operator HTuple(int value) => Of(value);
        public static implicit operator HTuple(double value) => Of(value);
        public static implicit operator HTuple(string value) => Of(value);
        public static implicit operator double(HTuple tuple) => tuple.D;
        public static explicit operator int(HTuple tuple) => tuple.I;

        // Element by element; a tuple of one element is paired with every element of the other.
        static HTuple Apply(HTuple a, HTuple b, Func<double, double, double> op)
        {
            double[] x = a.DArr, y = b.DArr;
            // Two tuples of different lengths, neither of length one, are cut to the shorter
            // length here, whereas HALCON tuple arithmetic raises an error for them.
            int n = x.Length == 1 ? y.Length : y.Length == 1 ? x.Length : Math.Min(x.Length, y.Length);
            return Of(Enumerable.Range(0, n).Select(i => op(x[x.Length == 1 ? 0 : i], y[y.Length == 1 ? 0 : i])));
        }

        public static HTuple operator +(HTuple a, HTuple b) => Apply(a, b, (x, y) => x + y);
        public static HTuple operator -(HTuple a, HTuple b) => Apply(a, b, (x, y) => x - y);
        public static HTuple operator *(HTuple a, HTuple b) => Apply(a, b, (x, y) => x * y);
        public static HTuple operator /(HTuple a, HTuple b) => Apply(a, b, (x, y) => x / y);
        public static bool operator <(HTuple a, HTuple b) => a.D < b.D;
        public static bool operator >(HTuple a, HTuple b) => a.D > b.D;
        public static bool operator <=(HTuple a, HTuple b) => a.D <= b.D;
        public static bool operator >=(HTuple a, HTuple b) => a.D >= b.D;

        public override string ToString()
        {
            string text = string.Join(", ", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
            return values.Count == 1 ? text : "[" + text + "]";
        }
    }
}
