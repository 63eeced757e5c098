// Plain stand-in for the host platform's image window control with its ROI list, the job's main
// image window, and the dialog controls (link box, number box, value box) that tools set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using HalconDotNet;

namespace ZenviNo
{
    /// <summary>A circle ROI that the user drags in the window.</summary>
    [Serializable]
    public class ROI
    {
        internal double row, column, radius;

        /// <summary>Row, column, radius.</summary>
        public HTuple getModelData()
        {
            var data = new HTuple();
            data[0] = row;
            data[1] = column;
            data[2] = radius;
            return data;
        }
    }

    public class ViewWindow
    {
        readonly HWindow_Final owner;
        /// <summary>The list the last ROI was added to; its circles can be dragged.</summary>
        internal List<ROI> rois;

        internal ViewWindow(HWindow_Final owner) { this.owner = owner; }

        public void genCircle(double row, double column, double radius, ref List<ROI> list)
        {
            list.Add(new ROI { row = row, column = column, radius = radius });
            rois = list;
            displayROI(list);
        }

        /// <summary>Draws each circle with a handle at its centre and one on its rim.</summary>
        public void displayROI(List<ROI> list)
        {
            HWindow window = owner.getHWindowControl().HalconWindow;
            window.SetColor("cyan");
            foreach (ROI roi in list)
            {
                var rim = new HRegion();
                rim.GenCircle(roi.row, roi.column, roi.radius);
                var inner = new HRegion();
                inner.GenCircle(roi.row, roi.column, Math.Max(0, roi.radius - 1));
                window.DispObj(rim.Difference(inner));
                foreach (var handle in new[] { (roi.row, roi.column), (roi.row, roi.column + roi.radius) })
                {
                    var mark = new HRegion();
                    mark.GenRectangle1(handle.Item1 - 3, handle.Item2 - 3, handle.Item1 + 3, handle.Item2 + 3);
                    window.DispObj(mark);
                }
            }
        }
    }

    /// <summary>Shows an image with overlays; a circle ROI is moved by dragging inside it and
    /// resized by dragging its rim, while DrawModel is false.</summary>
    public class HWindow_Final : UserControl
    {
        readonly HWindowControl control = new HWindowControl { Dock = DockStyle.Fill };
        public ViewWindow viewWindow;
        /// <summary>True while another tool (the mask brush) owns the mouse.</summary>
        public bool DrawModel;
        HObject image;
        ROI dragged;
        bool resizing;
        double grabRow, grabColumn;

        public HWindow_Final()
        {
            viewWindow = new ViewWindow(this);
            Controls.Add(control);
            control.MouseDown += (s, e) =>
            {
                if (DrawModel || e.Button != MouseButtons.Left || viewWindow.rois == null) return;
                ToImage(e.Location, out double row, out double column);
                control.HalconWindow.GetPart(out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2);
                double tolerance = 6 * (row2 - row1 + 1) / Math.Max(1, control.Height);
                foreach (ROI roi in viewWindow.rois)
                {
                    double distance = Math.Sqrt(Math.Pow(row - roi.row, 2) + Math.Pow(column - roi.column, 2));
                    if (Math.Abs(distance - roi.radius) > tolerance && distance > roi.radius) continue;
                    dragged = roi;
                    resizing = Math.Abs(distance - roi.radius) <= tolerance;
                    grabRow = row - roi.row;
                    grabColumn = column - roi.column;
                    return;
                }
            };
            control.MouseMove += (s, e) =>
            {
                if (dragged == null) return;
                ToImage(e.Location, out double row, out double column);
                if (resizing)
                    dragged.radius = Math.Sqrt(Math.Pow(row - dragged.row, 2) + Math.Pow(column - dragged.column, 2));
                else
                {
                    dragged.row = row - grabRow;
                    dragged.column = column - grabColumn;
                }
                HobjectToHimage(image);
                viewWindow.displayROI(viewWindow.rois);
            };
            control.MouseUp += (s, e) => dragged = null;
        }

        void ToImage(System.Drawing.Point p, out double row, out double column)
        {
            control.HalconWindow.GetPart(out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2);
            row = row1 - 0.5 + (p.Y + 0.5) * (row2 - row1 + 1) / Math.Max(1, control.Height);
            column = column1 - 0.5 + (p.X + 0.5) * (column2 - column1 + 1) / Math.Max(1, control.Width);
        }

        public HWindowControl getHWindowControl() => control;

        /// <summary>Clears the window and shows the whole image; regions are outlined until SetDraw says otherwise.</summary>
        public void HobjectToHimage(HObject img)
        {
            image = img;
            control.HalconWindow.SetDraw("margin");
            HOperatorSet.GetImageSize(img, out HTuple width, out HTuple height);
            control.HalconWindow.SetPart(0, 0, height - 1, width - 1);
            control.HalconWindow.ClearWindow();
            control.HalconWindow.DispObj(img);
        }

        public void ClearWindow() => control.HalconWindow.ClearWindow();

        public void DispObj(HObject obj) => control.HalconWindow.DispObj(obj);

        public void DispObj(HObject obj, string color)
        {
            control.HalconWindow.SetColor(color);
            control.HalconWindow.DispObj(obj);
        }
    }

    /// <summary>A job's main image window.</summary>
    public class ImageWindowControl
    {
        public HWindow_Final hwc_imageWindow = new HWindow_Final();

        public HWindow WindowHandle => hwc_imageWindow.getHWindowControl().HalconWindow;
    }

    /// <summary>Link box: lists the outputs of the selected job that have its DataType.</summary>
    public class LinkControls : ComboBox
    {
        public DataType DataType;

        protected override void OnDropDown(EventArgs e)
        {
            Items.Clear();
            Cthread job = Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode?.Text);
            if (job != null)
                Items.AddRange(job.OutPuts.Where(o => o.Value.Key == DataType.ToString()).Select(o => (object)o.Key).ToArray());
            base.OnDropDown(e);
        }
    }

    /// <summary>Number box whose Value is a double.</summary>
    public class NumBox : NumericUpDown
    {
        public NumBox()
        {
            Maximum = 100000;
        }

        public new double Value
        {
            get => (double)base.Value;
            set => base.Value = (decimal)value;
        }
    }

    /// <summary>Read-only value box whose Value is the text shown.</summary>
    public class CNumeric : TextBox
    {
        public CNumeric()
        {
            ReadOnly = true;
        }

        public string Value
        {
            get => Text;
            set => Text = value;
        }
    }
}
