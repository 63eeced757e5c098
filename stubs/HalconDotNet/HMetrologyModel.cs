// Stand-in for the image library's metrology (caliper) model, for circles: a ring of calipers
// finds gray-value edges across the expected circle and a circle is fitted to the edge points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HalconDotNet
{
    public class HMetrologyModel : HHandle
    {
        int imageWidth = int.MaxValue, imageHeight = int.MaxValue;
        readonly List<CircleMeasure> objects = new List<CircleMeasure>();

        public void CreateMetrologyModel() => objects.Clear();

        /// <summary>Calipers find no edges in pixels beyond this size.</summary>
        public void SetMetrologyModelImageSize(HTuple width, HTuple height)
        {
            imageWidth = (int)width;
            imageHeight = (int)height;
        }

        /// <summary>Adds a circle; returns its index.</summary>
        public HTuple AddMetrologyObjectCircleMeasure(HTuple row, HTuple column, HTuple radius, HTuple measureLength1, HTuple measureLength2,
            HTuple measureSigma, HTuple measureThreshold, HTuple genParamName, HTuple genParamValue)
        {
            var circle = new CircleMeasure { Row = row, Column = column, Radius = radius };
            circle.Parameters["measure_length1"] = measureLength1;
            circle.Parameters["measure_length2"] = measureLength2;
            circle.Parameters["measure_sigma"] = measureSigma;
            circle.Parameters["measure_threshold"] = measureThreshold;
            for (int i = 0; i < genParamName.Length; i++)
                circle.Parameters[genParamName[i].S] = genParamValue[i];
            objects.Add(circle);
            return objects.Count - 1;
        }

        public void SetMetrologyObjectParam(HTuple index, HTuple genParamName, HTuple genParamValue)
        {
            foreach (CircleMeasure circle in Select(index))
                circle.Parameters[genParamName.S] = genParamValue;
        }

        public void ApplyMetrologyModel(HImage image) => Apply(image);

        internal void Apply(HObject image)
        {
            ImageData data = image.Get<ImageData>();
            foreach (CircleMeasure circle in objects)
                circle.Measure((r, c) => r < imageHeight && c < imageWidth ? data.Sample(r, c) : double.NaN);
        }

        /// <summary>The caliper rectangles; the edge points come out in caliper order round the ring.</summary>
        public HXLDCont GetMetrologyObjectMeasures(HTuple index, HTuple transition, out HTuple row, out HTuple column)
        {
            var xld = new XldData();
            var rows = new List<double>();
            var columns = new List<double>();
            foreach (CircleMeasure circle in Select(index))
            {
                xld.Contours.AddRange(circle.Calipers);
                rows.AddRange(circle.Edges.Select(e => e.Row));
                columns.AddRange(circle.Edges.Select(e => e.Column));
            }
            row = HTuple.Of(rows);
            column = HTuple.Of(columns);
            return new HXLDCont(xld);
        }

        /// <summary>"all_param" gives row, column and radius of each fitted circle; empty when none was found.</summary>
        public HTuple GetMetrologyObjectResult(HTuple index, HTuple instance, HTuple genParamName, HTuple genParamValue)
        {
            if (genParamValue.S != "all_param")
                throw new HalconException("unsupported result parameter " + genParamValue.S);
            return HTuple.Of(Select(index).Where(c => c.Fit != null).SelectMany(c => c.Fit));
        }

        /// <summary>The fitted circles as contours with points resolution pixels apart; empty when none was found.</summary>
        public HXLDCont GetMetrologyObjectResultContour(HTuple index, HTuple instance, HTuple resolution)
        {
            var xld = new XldData();
            foreach (CircleMeasure circle in Select(index).Where(c => c.Fit != null))
                xld.Contours.AddRange(XldData.Circle(circle.Fit[0], circle.Fit[1], circle.Fit[2], resolution).Contours);
            return new HXLDCont(xld);
        }

        public void ClearMetrologyModel() => objects.Clear();

        IEnumerable<CircleMeasure> Select(HTuple index) =>
            index.O is string ? objects : new[] { objects[(int)index] };
    }

    internal class CircleMeasure
    {
        internal double Row, Column, Radius;
        internal readonly Dictionary<string, HTuple> Parameters = new Dictionary<string, HTuple>
        {
            ["measure_transition"] = "all", ["measure_select"] = "all", ["min_score"] = 0.7, ["distance_threshold"] = 3.5,
        };
        internal readonly List<double[][]> Calipers = new List<double[][]>();
        internal readonly List<(double Row, double Column, int Caliper)> Edges = new List<(double, double, int)>();
        /// <summary>Row, column and radius, or null.</summary>
        internal double[] Fit;

        double Param(string name) => Parameters[name].D;

        internal void Measure(Func<double, double, double> gray)
        {
            Calipers.Clear();
            Edges.Clear();
            Fit = null;
            int count = Parameters.TryGetValue("num_measures", out HTuple n) ? (int)n : Math.Max(1, (int)Math.Round(2 * Math.PI * Radius / 10));
            double length1 = Param("measure_length1"), length2 = Param("measure_length2");
            string transition = Parameters["measure_transition"].S, select = Parameters["measure_select"].S;
            int half = (int)Math.Floor(length1), across = (int)Math.Floor(length2);
            for (int k = 0; k < count; k++)
            {
                double phi = 2 * Math.PI * k / count;
                // d points outwards, t along the ring; rows grow downwards.
                double dr = -Math.Sin(phi), dc = Math.Cos(phi), tr = dc, tc = -dr;
                double cr = Row + Radius * dr, cc = Column + Radius * dc;
                Calipers.Add(new[] { -1, 1, 1, -1, -1 }.Zip(new[] { -1, -1, 1, 1, -1 }, (s, u) =>
                    new[] { cr + s * length1 * dr + u * length2 * tr, cc + s * length1 * dc + u * length2 * tc }).ToArray());
                double[] profile = new double[2 * half + 1];
                for (int j = 0; j < profile.Length; j++)
                {
                    double s = j - half, sum = 0;
                    for (int u = -across; u <= across; u++)
                        sum += gray(cr + s * dr + u * tr, cc + s * dc + u * tc);
                    profile[j] = sum / (2 * across + 1);
                }
                var found = Edges1D(Smooth(profile, Param("measure_sigma")), Param("measure_threshold"), transition);
                if (select == "first") found = found.Take(1).ToList();
                else if (select == "last") found = found.Skip(Math.Max(0, found.Count - 1)).ToList();
                foreach (double p in found)
                    Edges.Add((cr + (p - half) * dr, cc + (p - half) * dc, k));
            }
            FitCircle(count);
        }

        static double[] Smooth(double[] profile, double sigma)
        {
            if (sigma <= 0) return profile;
            int h = (int)Math.Ceiling(3 * sigma);
            double[] kernel = Enumerable.Range(-h, 2 * h + 1).Select(i => Math.Exp(-i * i / (2 * sigma * sigma))).ToArray();
            double total = kernel.Sum();
            return profile.Select((_, j) =>
            {
                double sum = 0;
                for (int i = -h; i <= h; i++)
                    sum += kernel[i + h] * profile[Math.Min(profile.Length - 1, Math.Max(0, j + i))];
                return sum / total;
            }).ToArray();
        }

        /// <summary>Sub-pixel positions where the derivative peaks at or above the threshold, in the
        /// direction of the profile; NaN (outside the image or its domain) gives no edge.</summary>
        static List<double> Edges1D(double[] p, double threshold, string transition)
        {
            double[] g = new double[p.Length];
            for (int j = 0; j < p.Length; j++)
                g[j] = j == 0 || j == p.Length - 1 ? double.NaN : (p[j + 1] - p[j - 1]) / 2;
            var edges = new List<double>();
            for (int j = 1; j < p.Length - 1; j++)
            {
                double a = Math.Abs(g[j - 1]), b = Math.Abs(g[j]), c = Math.Abs(g[j + 1]);
                if (double.IsNaN(b) || b < threshold || !(b >= a || double.IsNaN(a)) || !(b > c || double.IsNaN(c))) continue;
                if ((transition == "positive" && g[j] < 0) || (transition == "negative" && g[j] > 0)) continue;
                double offset = double.IsNaN(a) || double.IsNaN(c) || a - 2 * b + c == 0 ? 0 : 0.5 * (a - c) / (a - 2 * b + c);
                edges.Add(j + offset);
            }
            return edges;
        }

        /// <summary>Least-squares circle through the edge points, dropping the point farthest from
        /// the fit until all lie within distance_threshold; the score is the share of calipers with
        /// a point on the circle.</summary>
        void FitCircle(int count)
        {
            var points = Edges.ToList();
            while (points.Count >= 3)
            {
                double[] fit = Kasa(points.Select(e => e.Row).ToArray(), points.Select(e => e.Column).ToArray());
                if (fit == null) return;
                var worst = points.OrderByDescending(e => Residual(fit, e.Row, e.Column)).First();
                if (Residual(fit, worst.Row, worst.Column) > Param("distance_threshold"))
                {
                    points.Remove(worst);
                    continue;
                }
                if (points.Select(e => e.Caliper).Distinct().Count() >= Param("min_score") * count)
                    Fit = fit;
                return;
            }
        }

        static double Residual(double[] fit, double row, double column) =>
            Math.Abs(Math.Sqrt((row - fit[0]) * (row - fit[0]) + (column - fit[1]) * (column - fit[1])) - fit[2]);

        /// <summary>Solves x² + y² + a·x + b·y + c = 0 in the least-squares sense, about the points' mean.</summary>
        static double[] Kasa(double[] x, double[] y)
        {
            double mx = x.Average(), my = y.Average();
            double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0, sz = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double u = x[i] - mx, v = y[i] - my, z = u * u + v * v;
                sxx += u * u; sxy += u * v; syy += v * v; sxz += u * z; syz += v * z; sz += z;
            }
            double det = sxx * syy - sxy * sxy;
            if (Math.Abs(det) < 1e-12) return null;
            double a = -(sxz * syy - syz * sxy) / det, b = -(syz * sxx - sxz * sxy) / det, c = -sz / x.Length;
            return new[] { mx - a / 2, my - b / 2, Math.Sqrt(a * a / 4 + b * b / 4 - c) };
        }
    }
}
