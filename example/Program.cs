// The start: does the host's part for one job and the circle tool, and no more.
// Example IMAGE [ROW COLUMN ANGLE] [--run]
//   IMAGE               published by the job as its image output "取像.图像"
//   ROW COLUMN ANGLE    a located position published as "定位.点位" for the tool's position link
//   --run               runs the job once without the dialog and prints the tool's outputs
// The tool is kept in IMAGE.tool: saved when the dialog closes, loaded on the next start.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using HalconDotNet;
using Plugin.FindEdge;
using ZenviNo;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        bool run = args.Contains("--run");
        string[] values = args.Where(a => a != "--run").ToArray();
        var image = new HImage(values[0]);
        var job = new Cthread("工位1");
        job.OutPuts["取像.图像"] = new KeyValuePair<string, object>(DataType.图像.ToString(), image);
        if (values.Length == 4)
        {
            var pose = new XYU { U = double.Parse(values[3]) };
            pose.Point.X = double.Parse(values[1]);
            pose.Point.Y = double.Parse(values[2]);
            job.OutPuts["定位.点位"] = new KeyValuePair<string, object>(DataType.点位.ToString(), pose);
        }
        UI_Tool.M_instance.jobView.SelectedNode = UI_Tool.M_instance.jobView.Nodes.Add(job.jobName);

        var dialog = new UI_FindCircle();
        string saved = values[0] + ".tool";
        FindCircle tool;
        if (File.Exists(saved))
            using (var file = File.OpenRead(saved))
                tool = (FindCircle)new BinaryFormatter().Deserialize(file);
        else
            tool = new FindCircle();
        dialog.tool = tool;

        if (run)
        {
            Solution.starfrom = true;
            job.ImageWindow.hwc_imageWindow.HobjectToHimage(image);
            bool ok = tool.ExeModule();
            foreach (var output in job.OutPuts.Where(o => o.Key.StartsWith(tool.ModuleParam.ModuleName + ".")))
                Console.WriteLine(output.Key + " = " + Show(output.Value.Value));
            return ok ? 0 : 1;
        }
        Application.Run(dialog);
        using (var file = File.Create(saved))
            new BinaryFormatter().Serialize(file, tool);
        return 0;
    }

    static string Show(object value)
    {
        switch (value)
        {
            case XYU pose: return $"({pose.Point.X}, {pose.Point.Y}, {pose.U})";
            case HTuple tuple: return tuple.ToString();
            case IEnumerable list when !(value is string): return "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]";
            case HObject obj: return obj.GetType().Name;
            default: return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
