/*
 * Tests for the circle-finding tool. Each test builds a fresh Start harness, which holds a job, a
 * published disc image, the dialog and the tool. The test then changes settings on the tool or on
 * dialog controls and runs the tool through ExeModule or the run button. Results are read back as
 * published outputs by link name, as messages in the captured console text, or as pixels in the
 * rendered windows. The tests share static state such as the dialog instance, the language and the
 * console output, and the assembly turns off parallel runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using HalconDotNet;
using Plugin.FindEdge;
using Xunit;
using ZenviNo;

public class ToolTests
{
    static double[] Roi(FindCircle tool)
    {
        // The first three values of the first region's model data are row, column and radius.
        HTuple roi = tool.L_regions[0].getModelData();
        return new[] { roi[0].D, roi[1].D, roi[2].D };
    }

    /// <summary>
    /// There is one X coordinate per caliper that found an edge, so 12 calipers on the whole disc
    /// give 12.
    /// </summary>
    static int EdgePoints(Start s) => ((HTuple)s.Out("圆轮廓X坐标")).Length;

    static bool Shows(Control window, Color color)
    {
        using (var bitmap = new Bitmap(window.Width, window.Height))
        {
            window.DrawToBitmap(bitmap, new Rectangle(0, 0, window.Width, window.Height));
            // Rows are sampled every second line, and the scan stops at the first pixel whose ARGB
            // exactly equals the colour.
            for (int y = 0; y < bitmap.Height; y += 2)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                        return true;
        }
        return false;
    }

    [Fact]
    public void AddingTheToolLinksTheJobImageAndPlacesTheDefaultRoi()
    {
        var s = new Start();
        Assert.Equal("取像.图像", s.tool.Linkstring);
        Assert.Equal("取像.图像", s.dialog.linkControls1.Text);
        // For the 480×400 image the tool starts with ROI row 100, column 120 and radius 48, as
        // Start documents.
        Assert.Equal(new[] { 100.0, 120.0, 48.0 }, Roi(s.tool));
    }

    [Fact]
    public void OpeningTheDialogShowsTheSettingsAndMovesTheRoiToThePose()
    {
        var s = new Start();
        s.tool.cliperNum = 20;
        s.tool.polarity = "negative";
        s.tool.edgeSelect = "first";
        s.tool.ignoreNum = 2;
        // The pose (10, 20) is linked before the dialog opens, so Show shifts the ROI to 100+10 =
        // 110 and 120+20 = 140 with the radius unchanged, and records the pose as the template.
        s.PublishPose(Start.Pose(10, 20));
        s.tool.Linkstring0 = "定位.点位";
        s.Show();
        Assert.Equal(20, s.dialog.tbx_caliperNum.Value);
        // "negative" polarity and "first" edge selection both appear as index 0.
        Assert.Equal(0, s.dialog.cbx_polarity.SelectedIndex);
        Assert.Equal(0, s.dialog.cbx_edgeSelect.SelectedIndex);
        Assert.Equal(2, s.dialog.textBox2.Value);
        Assert.Equal("定位.点位", s.dialog.linkControls2.Text);
        Assert.Equal(new[] { 110.0, 140.0, 48.0 }, Roi(s.tool));
        Assert.Equal(10, s.tool.templatePose[0].Point.X);
    }

    [Fact]
    public void PositionLinkTakesAListOrOnePoseAndReportsWhatIsMissing()
    {
        var s = new Start();
        s.tool.Linkstring0 = "定位.点位";
        // When a list is published, only its first pose becomes point1.
        s.PublishPose(new List<XYU> { Start.Pose(30, 40, 0.5), Start.Pose(1, 2) });
        Assert.True(s.tool.GetImage());
        Assert.Equal(new[] { 30, 40, 0.5 }, new[] { s.tool.point1.Point.X, s.tool.point1.Point.Y, s.tool.point1.U });
        s.PublishPose(Start.Pose(50, 60));
        Assert.True(s.tool.GetImage());
        Assert.Equal(50, s.tool.point1.Point.X);

        // (0,0) means the part was not found: the run stops.
        s.PublishPose(new List<XYU> { Start.Pose(0, 0) });
        Assert.False(s.tool.ExeModule());
        Assert.Contains("Failed to get the parameter", s.output.ToString());

        // With the source output removed and the language set to Chinese, typing the link reports
        // that it does not exist and clears both the link and the text box.
        s.job.OutPuts.Remove("定位.点位");
        Machine.language = Language.中文;
        s.dialog.linkControls2.Text = "定位.点位";
        Assert.Contains("链接模块不存在", s.output.ToString());
        Assert.Null(s.tool.Linkstring0);
        Assert.Equal("", s.dialog.linkControls2.Text);
    }

    [Fact]
    public void DialogParametersAndDisplayOptionsChangeTheNextRun()
    {
        var s = new Start();
        s.Show();
        s.dialog.tbx_caliperNum.Value = 12;
        s.dialog.checkBox3.Checked = false;
        s.dialog.checkBox5.Checked = false;
        s.dialog.btn_run.PerformClick();
        // The edge count follows the caliper number of 12 set in the dialog, and the two unchecked
        // boxes stop the fit and caliper points from being published.
        Assert.Equal(12, EdgePoints(s));
        Assert.False(s.job.OutPuts.ContainsKey(s.tool.ModuleParam.ModuleName + ".拟合点"));
        Assert.False(s.job.OutPuts.ContainsKey(s.tool.ModuleParam.ModuleName + ".卡尺点"));

        // The disc is darker than the ground, so edges falling outwards find nothing.
        s.dialog.cbx_polarity.SelectedIndex = 0;
        s.dialog.btn_run.PerformClick();
        // A failed fit is published as a false run status rather than an exception.
        Assert.False((bool)s.Out("模块运行状态"));
        Assert.Contains("Find Circle Fail", s.output.ToString());
    }

    [Fact]
    public void RunPublishesTheCircleAndDrawsIt()
    {
        var s = new Start();
        s.Show();
        s.dialog.btn_run.PerformClick();
        // Start draws the disc at row 104, column 126 with radius 50, and the fit must land within
        // half a pixel.
        Assert.InRange(s.Number("圆心X"), 103.5, 104.5);
        Assert.InRange(s.Number("圆心Y"), 125.5, 126.5);
        Assert.InRange(s.Number("半径"), 49.5, 50.5);
        // The pose output carries the centre rounded to 3 decimals.
        Assert.Equal(System.Math.Round(s.Number("圆心X"), 3), ((XYU)s.Out("点位置")).Point.X);
        Assert.Single((List<XYU>)s.Out("点位置集合"));
        Assert.True((bool)s.Out("模块运行状态"));
        // The job's result record stores the diameter as twice the radius.
        Assert.Equal(2 * s.Number("半径"), s.job.ResultsDic[s.tool.ModuleParam.ModuleName].Single().Diameter, 4);
        Assert.Equal(s.Number("半径").ToString(), s.dialog.cNumeric3.Value);
        // A run from the dialog draws the circle in orange in the dialog's window, while a job run
        // with starfrom true draws it in green in the job's window.
        Assert.True(Shows(s.dialog.hWindow_Final1.getHWindowControl(), Color.Orange));

        // Run by the job: drawn in the job's own window.
        Solution.starfrom = true;
        Assert.True(s.tool.ExeModule());
        Assert.True(Shows(s.job.ImageWindow.hwc_imageWindow.getHWindowControl(), Color.Green));
    }

    [Fact]
    public void RunReportsAMissingImageOrDialog()
    {
        var s = new Start();
        s.job.OutPuts.Remove("取像.图像");
        // The missing image is checked first, then the missing dialog instance, and each reports
        // its own message.
        Assert.False(s.tool.ExeModule());
        Assert.Contains("None Image", s.output.ToString());
        UI_FindCircle.Instance = null;
        Assert.False(s.tool.ExeModule());
        Assert.Contains("No instance", s.output.ToString());
    }

    [Fact]
    public void RoundnessIsTheSpreadOfOppositeDiameters()
    {
        // With stretch 4 the ellipse has half-widths 54 and 50. This gives diameters near 108 and
        // 100, so the roundness is about 8.
        var s = new Start(stretch: 4);
        Assert.True(s.tool.ExeModule());
        Assert.InRange(s.Number("最大直径"), 107, 109);
        Assert.InRange(s.Number("最小直径"), 99, 101);
        Assert.Equal(s.Number("最大直径") - s.Number("最小直径"), s.Number("圆度"), 4);
        Assert.InRange(s.Number("平均直径"), s.Number("最小直径"), s.Number("最大直径"));
        Assert.InRange(s.Number("最小半径"), 49, 51);
        Assert.InRange(s.Number("最大半径"), 53, 55);

        // Shown in the dialog at the scale factor, as the spread of the scaled diameters.
        s.Show();
        s.tool.Radiunum = 2;
        Assert.True(s.tool.ExeModule());
        // With Radiunum 2 the dialog shows twice the roundness, about 16 for this ellipse.
        Assert.Equal(2 * s.Number("圆度"), double.Parse(s.dialog.cNumeric4.Value), 3);
    }

    [Fact]
    public void RoiFollowsTheLocatedPartFromTheReferencePose()
    {
        // The part lies 40 rows and 50 columns off: out of reach of the ROI as drawn.
        var s = new Start(144, 176);
        // The disc at (144, 176) is out of reach of the default ROI at (100, 120), so the first
        // run fails.
        Assert.False(s.tool.ExeModule());
        s.PublishPose(Start.Pose(200, 200));
        s.tool.Linkstring0 = "定位.点位";
        // GetImage reads the pose (200, 200) and DataUp stores it as the reference. The later pose
        // (240, 250) then moves the ROI by (40, 50) to (140, 170), close to the disc.
        s.tool.GetImage();
        s.tool.DataUp();
        s.PublishPose(Start.Pose(240, 250));
        Assert.True(s.tool.ExeModule());
        Assert.InRange(s.Number("圆心X"), 143.5, 144.5);
        Assert.InRange(s.Number("圆心Y"), 175.5, 176.5);
    }

    [Fact]
    public void IgnoringTheWorstPointsRefitsWithLeastSquares()
    {
        var s = new Start();
        // Dropping 5 points still leaves a good fit, but dropping 1000 leaves too few points and
        // the run fails.
        s.tool.ignoreNum = 5;
        Assert.True(s.tool.ExeModule());
        Assert.InRange(s.Number("半径"), 49.5, 50.5);
        s.tool.ignoreNum = 1000;
        Assert.False(s.tool.ExeModule());

        double[] angles = { 0, 1, 2, 3, 4 };
        // Five exact points on a circle with centre (10, 20) and radius 5 are recovered to 6
        // decimals, while two points give no circle.
        Circle circle = s.tool.LeastSquaresFit(angles.Select(a => 10 + 5 * System.Math.Cos(a)).ToArray(), angles.Select(a => 20 + 5 * System.Math.Sin(a)).ToArray());
        Assert.Equal(new[] { 10.0, 20.0, 5.0 }, new[] { circle.X, circle.Y, circle.R }.Select(v => System.Math.Round(v, 6)));
        Assert.Null(s.tool.LeastSquaresFit(new[] { 1.0, 2.0 }, new[] { 3.0, 4.0 }));
    }

    /// <summary>Paints with the brush over the right of the ring, then erases it, moving the real
    /// mouse pointer of the X display while the brush loop runs.</summary>
    [Fact]
    public void BrushedMaskIsLeftOutOfMeasuring()
    {
        var s = new Start();
        s.Show();
        // The image pixel at row 104, column 176 is the right edge of the disc. It is scaled by
        // 640/480 and 512/400 to window coordinates (234, 133) and then made a screen point.
        Point target = s.dialog.hWindow_Final1.getHWindowControl().PointToScreen(new Point(176 * 640 / 480, 104 * 512 / 400));
        void Brush(RadioButton mode)
        {
            // Stopped as the user does: by clicking 停止, so the last pass has the mouse outside the image.
            Point stop = s.dialog.radioButton1.PointToScreen(new Point(8, s.dialog.radioButton1.Height / 2));
            // Empty steps are idle 150 ms ticks. The final click on 停止 ends the brush loop while
            // the pointer is outside the image.
            var steps = new Queue<string>(new[] { $"mousemove {target.X} {target.Y}", "mousedown 1", "", "mouseup 1", "", $"mousemove {stop.X} {stop.Y}", "", "click 1" });
            var timer = new Timer { Interval = 150 };
            timer.Tick += (o, e) =>
            {
                string step = steps.Dequeue();
                // The timer stops only after the last step has been taken, so that step still
                // runs.
                if (steps.Count == 0) timer.Stop();
                if (step != "") Process.Start(new ProcessStartInfo("xdotool", step) { UseShellExecute = false }).WaitForExit();
            };
            timer.Start();
            // Checking the mode starts the brush loop. Timer ticks are dispatched while the loop
            // runs, so the call returns once 停止 is clicked.
            mode.Checked = true;
        }
        Brush(s.dialog.radioButton2);
        // The painted mask must cover more than 2000 pixels.
        Assert.True(s.tool.final_region.AreaCenter(out _, out _).D > 2000);
        Assert.True(s.tool.ExeModule());
        // Calipers under the mask lose their edge, leaving 20 to 29 of the 30. After erasing, all
        // 30 return.
        Assert.InRange(EdgePoints(s), 20, 29);
        Brush(s.dialog.radioButton3);
        Assert.True(s.tool.ExeModule());
        Assert.Equal(30, EdgePoints(s));

        // The window still refreshes: a run reaches the screen.
        s.dialog.btn_run.PerformClick();
        for (int i = 0; i < 20; i++) Application.DoEvents();
        Control window = s.dialog.hWindow_Final1.getHWindowControl();
        using (var screen = new Bitmap(window.Width, window.Height))
        using (var drawn = new Bitmap(window.Width, window.Height))
        {
            using (Graphics g = Graphics.FromImage(screen))
                g.CopyFromScreen(window.PointToScreen(Point.Empty), Point.Empty, screen.Size);
            window.DrawToBitmap(drawn, new Rectangle(Point.Empty, drawn.Size));
            // The window's own rendering is compared with a screen capture at every fourth pixel
            // in each direction.
            for (int y = 0; y < drawn.Height; y += 4)
                for (int x = 0; x < drawn.Width; x += 4)
                    Assert.Equal(drawn.GetPixel(x, y), screen.GetPixel(x, y));
        }
    }

    [Fact]
    public void SavedToolKeepsSettingsRoiAndMask()
    {
        var s = new Start();
        s.tool.cliperNum = 24;
        s.tool.final_region = new HRegion();
        // A mask with radius 30 over the disc's right edge hides some of the 24 calipers, leaving
        // 12 to 23 points, and it must survive saving and loading.
        s.tool.final_region.GenCircle(104, 176, 30);
        Assert.True(s.tool.ExeModule());
        int points = EdgePoints(s);
        double row = s.Number("圆心X");
        s.SaveAndLoad();
        Assert.Equal(24, s.tool.cliperNum);
        Assert.True(s.tool.ExeModule());
        Assert.Equal(points, EdgePoints(s));
        Assert.Equal(row, s.Number("圆心X"));
        Assert.InRange(points, 12, 23);

        // A mask with nothing behind it is saved as none, and measuring then uses the whole image.
        s.tool.final_region.Dispose();
        s.SaveAndLoad();
        Assert.Null(s.tool.final_region);
        Assert.True(s.tool.ExeModule());
        Assert.Equal(24, EdgePoints(s));
    }
}
