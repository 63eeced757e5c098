using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviNo;

namespace Plugin.FindEdge
{
    /// <summary>
    /// Dialog of the circle tool. Every control writes its value back to the tool and re-runs the
    /// preview; the host creates it before the tool and sets tool before showing it.
    /// </summary>
    public class UI_FindCircle : Form
    {
        public static UI_FindCircle Instance;
        public FindCircle tool;
        public List<ROI> regions = new List<ROI>();
        public HWindow_Final hWindow_Final1 = new HWindow_Final { Location = new Point(5, 5), Size = new Size(640, 512) };
        public LinkControls linkControls1 = new LinkControls { DataType = DataType.图像 };
        public LinkControls linkControls2 = new LinkControls { DataType = DataType.点位 };
        public ComboBox cbx_polarity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox cbx_edgeSelect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public NumBox tbx_caliperNum = new NumBox { Minimum = 3 };
        public NumBox tbx_ringRadiusLength = new NumBox { Minimum = 1 };
        public NumBox numericUpDown2 = new NumBox { Minimum = 1 };
        public NumBox tbx_threshold = new NumBox { Minimum = 1 };
        public NumBox numericUpDown1 = new NumBox { Maximum = 1, DecimalPlaces = 2, Increment = 0.05M };
        public NumBox textBox2 = new NumBox();
        public CheckBox checkBox2 = new CheckBox { Text = "显示卡尺" };
        public CheckBox checkBox3 = new CheckBox { Text = "显示特征" };
        public CheckBox checkBox4 = new CheckBox { Text = "显示结果圆" };
        public CheckBox checkBox5 = new CheckBox { Text = "显示圆心" };
        public RadioButton radioButton1 = new RadioButton { Name = "radioButton1", Text = "停止", Checked = true };
        public RadioButton radioButton2 = new RadioButton { Name = "radioButton2", Text = "画笔" };
        public RadioButton radioButton3 = new RadioButton { Name = "radioButton3", Text = "擦除" };
        public Button btn_run = new Button { Text = "运行" };
        public Button btn_dataUp = new Button { Text = "更新位置" };
        public CNumeric cNumeric1 = new CNumeric(), cNumeric2 = new CNumeric(), cNumeric3 = new CNumeric(),
            cNumeric4 = new CNumeric(), cNumeric5 = new CNumeric(), cNumeric6 = new CNumeric();
        bool loading;
        int y = 5;

        public UI_FindCircle()
        {
            Instance = this;
            Text = "圆形测量";
            ClientSize = new Size(960, 560);
            cbx_polarity.Items.AddRange(new object[] { "negative", "positive" });
            cbx_edgeSelect.Items.AddRange(new object[] { "first", "last", "all" });
            Controls.Add(hWindow_Final1);
            Row("图像", linkControls1);
            Row("位置", linkControls2);
            Row("卡尺极性", cbx_polarity);
            Row("取点位置", cbx_edgeSelect);
            Row("卡尺数量", tbx_caliperNum);
            Row("卡尺长度", tbx_ringRadiusLength);
            Row("卡尺宽度", numericUpDown2);
            Row("卡尺阈值", tbx_threshold);
            Row("最小分数", numericUpDown1);
            Row("忽略点数", textBox2);
            Row(checkBox2, checkBox3);
            Row(checkBox4, checkBox5);
            Row(radioButton2, radioButton3, radioButton1);
            Row(btn_run, btn_dataUp);
            Row("圆心X", cNumeric1);
            Row("圆心Y", cNumeric2);
            Row("半径", cNumeric3);
            Row("圆度", cNumeric4);
            Row("最小半径", cNumeric5);
            Row("最大半径", cNumeric6);

            linkControls1.TextChanged += (s, e) => Changed(() => { tool.Linkstring = Link(linkControls1); tool.GetImage(); });
            linkControls2.TextChanged += (s, e) => Changed(() => { tool.Linkstring0 = Link(linkControls2); tool.GetImage(); });
            cbx_polarity.SelectedIndexChanged += (s, e) => Changed(() => tool.polarity = (string)cbx_polarity.SelectedItem);
            cbx_edgeSelect.SelectedIndexChanged += (s, e) => Changed(() => tool.edgeSelect = (string)cbx_edgeSelect.SelectedItem);
            tbx_caliperNum.ValueChanged += (s, e) => Changed(() => tool.cliperNum = (int)tbx_caliperNum.Value);
            tbx_ringRadiusLength.ValueChanged += (s, e) => Changed(() => tool.ringRadiusLength = (int)tbx_ringRadiusLength.Value);
            numericUpDown2.ValueChanged += (s, e) => Changed(() => tool.caliperWidth = (int)numericUpDown2.Value);
            tbx_threshold.ValueChanged += (s, e) => Changed(() => tool.threshold = (int)tbx_threshold.Value);
            numericUpDown1.ValueChanged += (s, e) => Changed(() => tool.minScore = numericUpDown1.Value);
            textBox2.ValueChanged += (s, e) => Changed(() => tool.ignoreNum = (int)textBox2.Value);
            checkBox2.CheckedChanged += (s, e) => Changed(() => tool.displayCaliper = checkBox2.Checked);
            checkBox3.CheckedChanged += (s, e) => Changed(() => tool.displayFeature = checkBox3.Checked);
            checkBox4.CheckedChanged += (s, e) => Changed(() => tool.displayCircle = checkBox4.Checked);
            checkBox5.CheckedChanged += (s, e) => Changed(() => tool.displayCircleCenter = checkBox5.Checked);
            foreach (RadioButton radio in new[] { radioButton1, radioButton2, radioButton3 })
                radio.CheckedChanged += Brush;
            btn_run.Click += (s, e) =>
            {
                tool.Runtool = true;
                tool.ExeModule();
                tool.Runtool = false;
            };
            btn_dataUp.Click += (s, e) => tool.DataUp();
            // An ROI drag ends on mouse up; the preview then shows the calipers at the new place.
            hWindow_Final1.getHWindowControl().MouseUp += (s, e) => Changed(() => { });
        }

        static string Link(LinkControls box) => box.Text == "" ? null : box.Text;

        /// <summary>Writes a control's value to the tool, except while the tool's values are being
        /// put into the controls, and previews unless the brush owns the window.</summary>
        void Changed(Action apply)
        {
            if (loading || tool == null) return;
            apply();
            if (!hWindow_Final1.DrawModel)
                tool.ShowContour(true);
        }

        /// <summary>radioButton2 paints, radioButton3 erases, radioButton1 stops the brush.</summary>
        void Brush(object sender, EventArgs e)
        {
            if (!((RadioButton)sender).Checked || tool == null) return;
            tool.drawMode = sender != radioButton1;
            if (tool.drawMode)
                tool.Work(sender);
        }

        void Row(string label, Control control)
        {
            Controls.Add(new Label { Text = label, Location = new Point(655, y + 3), AutoSize = true });
            control.Location = new Point(740, y);
            control.Width = 210;
            Controls.Add(control);
            y += 26;
        }

        void Row(params Control[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].Location = new Point(655 + i * 100, y);
                controls[i].Width = 95;
                Controls.Add(controls[i]);
            }
            y += 26;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            loading = true;
            linkControls1.Text = tool.Linkstring;
            linkControls2.Text = tool.Linkstring0;
            tool.GetImage();
            tool.LoadFrom();
            loading = false;
            tool.ShowContour(true);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            tool.drawMode = false;
            base.OnFormClosing(e);
        }
    }
}
