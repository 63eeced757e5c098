// Stand-in for the image library's operator set: the handle and object forms of the operators
// that the plug-in calls, handing on to the stand-in classes beside this file.
namespace HalconDotNet
{
    public static class HOperatorSet
    {
        static HMetrologyModel Model(HTuple handle) => (HMetrologyModel)handle.O;

        static HWindow Window(HTuple handle) => (HWindow)handle.O;

        public static void VectorAngleToRigid(HTuple row1, HTuple column1, HTuple angle1, HTuple row2, HTuple column2, HTuple angle2, out HTuple homMat2D) =>
            homMat2D = HTuple.Of(HHomMat2D.Rigid(row1, column1, angle1, row2, column2, angle2));

        public static void AffineTransPixel(HTuple homMat2D, HTuple row, HTuple column, out HTuple rowTrans, out HTuple colTrans)
        {
            // Only the first row and column are transformed, because the tuples pass through as
            // single doubles; HALCON's affine_trans_pixel maps every point of equal-length row and
            // column tuples.
            HHomMat2D.Apply(homMat2D.DArr, row, column, out double r, out double c);
            rowTrans = r;
            colTrans = c;
        }

        public static void GenCircle(out HObject circle, HTuple row, HTuple column, HTuple radius)
        {
            var region = new HRegion();
            region.GenCircle(row, column, radius);
            circle = region;
        }

        public static void GenRectangle1(out HObject rectangle, HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            var region = new HRegion();
            region.GenRectangle1(row1, column1, row2, column2);
            rectangle = region;
        }

        public static void Difference(HObject region1, HObject region2, out HObject regionDifference) =>
            regionDifference = new HRegion(region1).Difference(new HRegion(region2));

        public static void GetImageSize(HObject image, out HTuple width, out HTuple height) => new HImage(image.Get<ImageData>()).GetImageSize(out width, out height);

        public static void ReduceDomain(HObject image, HObject region, out HObject imageReduced) =>
            imageReduced = new HImage(image.Get<ImageData>()).ReduceDomain(new HRegion(region));

        public static void CropDomain(HObject image, out HObject imagePart) => imagePart = new HImage(image.Get<ImageData>()).CropDomain();

        public static void GenCrossContourXld(out HObject cross, HTuple row, HTuple column, HTuple size, HTuple angle)
        {
            var xld = new HXLDCont();
            xld.GenCrossContourXld(row, column, size, angle);
            cross = xld;
        }

        /// <summary>Shortest and longest distance from the point to the contour's segments.</summary>
        public static void DistancePc(HObject contour, HTuple row, HTuple column, out HTuple distanceMin, out HTuple distanceMax)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (double[][] line in contour.Get<XldData>().Contours)
                for (int i = 0; i < line.Length; i++)
                {
                    double[] a = line[i], b = line[System.Math.Min(i + 1, line.Length - 1)];
                    double dr = b[0] - a[0], dc = b[1] - a[1], len = dr * dr + dc * dc;
                    double t = len == 0 ? 0 : System.Math.Max(0, System.Math.Min(1, ((row - a[0]) * dr + (column - a[1]) * dc) / len));
                    min = System.Math.Min(min, System.Math.Sqrt(System.Math.Pow(row - a[0] - t * dr, 2) + System.Math.Pow(column - a[1] - t * dc, 2)));
                    max = System.Math.Max(max, System.Math.Sqrt(System.Math.Pow(row - a[0], 2) + System.Math.Pow(column - a[1], 2)));
                }
            if (min == double.MaxValue)
                throw new HalconException("contour has no points");
            distanceMin = min;
            distanceMax = max;
        }

        public static void CreateMetrologyModel(out HTuple metrologyHandle)
        {
            var model = new HMetrologyModel();
            model.CreateMetrologyModel();
            metrologyHandle = model;
        }

        public static void SetMetrologyModelImageSize(HTuple metrologyHandle, HTuple width, HTuple height) =>
            Model(metrologyHandle).SetMetrologyModelImageSize(width, height);

        public static void AddMetrologyObjectCircleMeasure(HTuple metrologyHandle, HTuple row, HTuple column, HTuple radius, HTuple measureLength1,
            HTuple measureLength2, HTuple measureSigma, HTuple measureThreshold, HTuple genParamName, HTuple genParamValue, out HTuple index) =>
            index = Model(metrologyHandle).AddMetrologyObjectCircleMeasure(row, column, radius, measureLength1, measureLength2, measureSigma, measureThreshold, genParamName, genParamValue);

        public static void SetMetrologyObjectParam(HTuple metrologyHandle, HTuple index, HTuple genParamName, HTuple genParamValue) =>
            Model(metrologyHandle).SetMetrologyObjectParam(index, genParamName, genParamValue);

        public static void ApplyMetrologyModel(HObject image, HTuple metrologyHandle) => Model(metrologyHandle).Apply(image);

        public static void GetMetrologyObjectMeasures(out HObject contours, HTuple metrologyHandle, HTuple index, HTuple transition, out HTuple row, out HTuple column) =>
            contours = Model(metrologyHandle).GetMetrologyObjectMeasures(index, transition, out row, out column);

        public static void GetMetrologyObjectResultContour(out HObject contour, HTuple metrologyHandle, HTuple index, HTuple instance, HTuple resolution) =>
            contour = Model(metrologyHandle).GetMetrologyObjectResultContour(index, instance, resolution);

        public static void ClearMetrologyModel(HTuple metrologyHandle) => Model(metrologyHandle).ClearMetrologyModel();

        public static void GetPart(HTuple windowHandle, out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2) =>
            Window(windowHandle).GetPart(out row1, out column1, out row2, out column2);

        /// <summary>
        /// Only the first colour name is read, whereas HALCON's set_color accepts several colours
        /// and uses them in turn for successive objects.
        /// </summary>
        public static void SetColor(HTuple windowHandle, HTuple color) => Window(windowHandle).SetColor(color.S);

        public static void DispCircle(HTuple windowHandle, HTuple row, HTuple column, HTuple radius) => Window(windowHandle).DispCircle(row, column, radius);

        public static void DispObj(HObject objectVal, HTuple windowHandle) => Window(windowHandle).DispObj(objectVal);

        public static void GetMposition(HTuple windowHandle, out HTuple row, out HTuple column, out HTuple button) =>
            Window(windowHandle).GetMposition(out row, out column, out button);

        /// <summary>Only "flush_graphic" ("true"/"false") is kept.</summary>
        public static void SetSystem(HTuple systemParameter, HTuple value)
        {
            // Any other parameter is silently ignored here, whereas HALCON applies it, or raises
            // an error for an unknown parameter name.
            if (systemParameter.S == "flush_graphic")
                HWindow.SetFlush(value.S == "true");
        }
    }
}
