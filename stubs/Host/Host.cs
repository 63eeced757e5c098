// Plain stand-in for the machine-vision host platform: the tool base class, jobs and their
// outputs, language setting, output window, log and shared data types that the plug-in uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviNo
{
    public enum Language { 中文, 英语, 日本人, 泰国 }

    public enum DataType { 图像, 点位, 双精度浮点型, 布尔类型, 圆对象, 圆对象集合, 圆对象X坐标集合, 点对象集合 }

    [Serializable]
    public class ModuleParam
    {
        public string ModuleName;
        public int ProjectID;
        public string tooltype;
    }

    /// <summary>Base of every tool module. The host creates a tool for the job selected in the
    /// tool tree and names it after its DisplayName.</summary>
    [Serializable]
    public abstract class ToolBase
    {
        public ModuleParam ModuleParam = new ModuleParam();
        public bool RunStatic;
        /// <summary>Set while the tool runs from its own dialog.</summary>
        public bool Runtool;
        /// <summary>Set while the operator runs a single tool; nothing is drawn in the job's window then.</summary>
        public bool Operatoolrun;
        public string jobName;

        protected ToolBase()
        {
            jobName = UI_Tool.M_instance.jobView.SelectedNode.Text;
            var name = (DisplayNameAttribute)Attribute.GetCustomAttribute(GetType(), typeof(DisplayNameAttribute));
            ModuleParam.ModuleName = name?.DisplayName ?? GetType().Name;
            ModuleParam.tooltype = GetType().Name;
        }

        public abstract bool ExeModule();

        public virtual bool Clearmemory() => true;

        /// <summary>The job this tool belongs to.</summary>
        public Cthread GetJoeName() => Cthread.FindJobByName(jobName);

        public ImageWindowControl GetImageWindowControl() => GetJoeName().ImageWindow;

        /// <summary>Publishes an output that other modules read by the link name "module.output".</summary>
        public void AddOutPutParam(string name, string type, object value) =>
            GetJoeName().OutPuts[ModuleParam.ModuleName + "." + name] = new KeyValuePair<string, object>(type, value);
    }

    /// <summary>A job: a named list of modules that share their outputs.</summary>
    public class Cthread
    {
        static readonly List<Cthread> jobs = new List<Cthread>();
        public string jobName;
        public Dictionary<string, List<CommonResult>> ResultsDic = new Dictionary<string, List<CommonResult>>();
        /// <summary>Link name → (data type name, value).</summary>
        public readonly Dictionary<string, KeyValuePair<string, object>> OutPuts = new Dictionary<string, KeyValuePair<string, object>>();
        ImageWindowControl imageWindow;

        /// <summary>A new job replaces any job of the same name.</summary>
        public Cthread(string name)
        {
            jobName = name;
            jobs.RemoveAll(j => j.jobName == name);
            jobs.Add(this);
        }

        public static Cthread FindJobByName(string name) => jobs.Find(j => j.jobName == name);

        public ImageWindowControl ImageWindow => imageWindow ?? (imageWindow = new ImageWindowControl());

        /// <summary>Link name of the job's first image output, or null.</summary>
        public string GetoneImage()
        {
            foreach (var output in OutPuts)
                if (output.Value.Key == DataType.图像.ToString())
                    return output.Key;
            return null;
        }

        /// <summary>The output of that link name and type, or null.</summary>
        public object GeOutPutParamByName(string name, DataType type) =>
            name != null && OutPuts.TryGetValue(name, out var output) && output.Key == type.ToString() ? output.Value : null;
    }

    public static class Solution
    {
        /// <summary>True while the solution runs its jobs; results are then drawn in each job's window.</summary>
        public static bool starfrom;
    }

    public static class Machine
    {
        public static Language language = Language.中文;

        /// <summary>Link names are kept in one language here, so they stay as they are.</summary>
        public static string TranslationStr(string text) => text;
    }

    public class UI_Tool
    {
        public static UI_Tool M_instance = new UI_Tool();
        /// <summary>The job tree; its selected node names the job being edited.</summary>
        public TreeView jobView = new TreeView();
    }

    /// <summary>The output window: writes each message as a line to standard output.</summary>
    public class UI_Out
    {
        public static UI_Out M_instance = new UI_Out();

        public void Output(string message, Color color) => Console.WriteLine(message);

        public void OutputMsg(string message, Color color) => Output(message, color);
    }

    public static class Log
    {
        public static void SaveError(Exception ex) => Console.Error.WriteLine(ex);
    }

    [Serializable]
    public class XY
    {
        public double X, Y;
    }

    /// <summary>A pose: Point.X is the row, Point.Y the column, U the angle in radians.</summary>
    [Serializable]
    public class XYU
    {
        public XY Point = new XY();
        public double U;
    }

    public class CommonResult
    {
        public int ProjectId;
        public string Tooltype;
        public double Q_ROW, Q_COL, Radius, Diameter;
    }
}
