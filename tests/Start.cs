using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using HalconDotNet;
using Plugin.FindEdge;
using Xunit;
using ZenviNo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's part the way example/ does: a job with an image output, selected in
/// the job tree, the dialog, then the tool. Messages to the output window are collected.</summary>
class Start
{
    public readonly Cthread job = new Cthread("工位1");
    public readonly UI_FindCircle dialog;
    public FindCircle tool;
    public readonly StringWriter output = new StringWriter();

    /// <summary>The default ROI of a 480×400 image is row 100, column 120, radius 48; the disc
    /// lies close to it.</summary>
    public Start(double row = 104, double column = 126, double radius = 50, double stretch = 0)
    {
        Console.SetOut(output);
        Machine.language = Language.英语;
        Solution.starfrom = false;
        Publish(row, column, radius, stretch);
        UI_Tool.M_instance.jobView.SelectedNode = UI_Tool.M_instance.jobView.Nodes.Add(job.jobName);
        dialog = new UI_FindCircle { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        tool = new FindCircle();
        dialog.tool = tool;
    }

    /// <summary>Publishes a 480×400 image of a dark disc (an ellipse, wider by stretch) on a bright ground.</summary>
    public void Publish(double row, double column, double radius, double stretch = 0)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        using (var bitmap = new Bitmap(480, 400))
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(Color.FromArgb(40, 40, 40)))
            {
                g.Clear(Color.FromArgb(190, 190, 190));
                g.FillEllipse(brush, (float)(column + 0.5 - radius - stretch), (float)(row + 0.5 - radius), (float)(2 * (radius + stretch)), (float)(2 * radius));
            }
            bitmap.Save(path, ImageFormat.Png);
        }
        job.OutPuts["取像.图像"] = new KeyValuePair<string, object>(DataType.图像.ToString(), new HImage(path));
        File.Delete(path);
    }

    public void PublishPose(object pose) => job.OutPuts["定位.点位"] = new KeyValuePair<string, object>(DataType.点位.ToString(), pose);

    public static XYU Pose(double row, double column, double angle = 0)
    {
        var pose = new XYU { U = angle };
        pose.Point.X = row;
        pose.Point.Y = column;
        return pose;
    }

    /// <summary>The tool's output as another module reads it by link name.</summary>
    public object Out(string name) => job.OutPuts[tool.ModuleParam.ModuleName + "." + name].Value;

    public double Number(string name) => (double)Out(name);

    /// <summary>Saves the tool as the start does on closing and loads it with a new dialog, as the next start does.</summary>
    public void SaveAndLoad()
    {
        var stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, tool);
        stream.Position = 0;
        new UI_FindCircle();
        tool = (FindCircle)new BinaryFormatter().Deserialize(stream);
        UI_FindCircle.Instance.tool = tool;
    }

    public void Show()
    {
        dialog.Show();
        for (int i = 0; i < 20; i++) Application.DoEvents();
    }
}
