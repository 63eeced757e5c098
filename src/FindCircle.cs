/*
 * Measures one circle in an image with a HALCON metrology model and publishes its centre and
 * radius as module outputs; when no edge points are ignored it also publishes roundness figures.
 * GetImage fetches the linked image and an optional linked pose from the owning station, and it
 * empties this module's entry in the station's results. ExeModule calls GetImage, moves the
 * circular ROI by the rigid transform from templatePose to the current pose, fits the circle, then
 * updates outputs, the display and the shared result list. When ignoreNum is above zero, the edge
 * points farthest from HALCON's circle are dropped and the rest refitted by LeastSquaresFit for
 * display. Work lets the user paint a mask, final_region, whose pixels are left out of measuring.
 * LoadFrom, DataUp and ShowContour keep the configuration window, the ROI and the template pose in
 * step.
 */
using HalconDotNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Plugin.FindEdge;

namespace ZenviNo
{
    /// <summary>
    /// Binary-serializable module. Fields marked NonSerialized are not written, so after loading
    /// they hold default values until GetImage recreates unitCell, commonResult and ResultsList.
    /// </summary>
    [Serializable]
    [Category("模块列表"), DisplayName("圆形测量")]
    public class FindCircle : ToolBase
    {
        /// <summary>
        /// Station that owns this module, resolved lazily by GetImage through GetJoeName. Its
        /// ResultsDic receives this module's CommonResult list under ModuleParam.ModuleName.
        /// </summary>
        [NonSerialized]
        Cthread unitCell;//模块图片所属工位
        /// <summary>
        /// Set by GetImage from the linked output. It is null when there is no link, when the
        /// linked value is null or when the image is not initialized.
        /// </summary>
        [NonSerialized]
        private HImage Image;//接收上个模块传进来的图片
        /// <summary>
        /// Caliper contours of the ring ExeModule measured most recently; overwritten for each
        /// ring.
        /// </summary>
        [NonSerialized]
        internal HXLDCont contours;
        /// <summary>
        /// HALCON metrology handle used only by Work: created once per Work call, reused on every
        /// loop pass and cleared in its finally block.
        /// </summary>
        [NonSerialized]
        private HTuple metrologyHandle;//卡尺参数
        /// <summary>
        /// Expected centre of the last ring ExeModule built a model for, after any pose transform.
        /// </summary>
        internal double LastExpectRow = 0.0, LastExpectCol = 0.0; //卡尺区域
        /// <summary>
        /// Raw value of the linked image output, cast to HImage in GetImage; a value of another
        /// type makes the cast throw and GetImage fail.
        /// </summary>
        [NonSerialized]
        private object linkedImage = new object();
        /// <summary>
        /// Raw value of the linked pose output; GetImage accepts a List&lt;XYU&gt; or a single XYU.
        /// </summary>
        [NonSerialized]
        private object linkedPose = new object();
        /// <summary>
        /// Name of the linked image output; GetImage passes it through Machine.TranslationStr and
        /// stores the result back before the lookup.
        /// </summary>
        internal string Linkstring = null;//链接图片字符
        /// <summary>
        /// Name of the linked pose output; GetImage sets it to null when the lookup returns
        /// nothing, which unlinks it.
        /// </summary>
        internal string Linkstring0 = null;//链接其他模块点位字符
        /// <summary>
        /// Display switches read by ExeModule. displayCircleCenter and displayFeature also decide
        /// whether the 卡尺点 and 拟合点 outputs are published in the ignoreNum 0 path.
        /// </summary>
        internal bool displayCaliper = true;//显示卡尺
        internal bool displayFeature = true;//显示特征
        internal bool displayCircle = true;//显示结果圆
        internal bool displayCircleCenter = true;//显示结果圆心
        internal HTuple expectCircleRow = 300;
        internal HTuple expectCircleCol = 300;
        internal HTuple expectCircleRadius = 200;
        internal double startAngle = 10;
        internal double endAngle = 360;
        /// <summary>
        /// When true, ExeModule redraws the input image in the configuration window before
        /// measuring, but only while Runtool is set.
        /// </summary>
        internal bool updateImage = false; //更新图片到界面上
        /// <summary>
        /// Half length of each caliper across the circle, in pixels, passed both to
        /// AddMetrologyObjectCircleMeasure and as measure_length1; 30 gives calipers 60 pixels long
        /// centred on the expected circle.
        /// </summary>
        internal int ringRadiusLength = 30;//卡尺长度
        /// <summary>
        /// Half width of each caliper, passed as measure_length2.
        /// </summary>
        internal int caliperWidth = 5;//卡尺宽度
        /// <summary>
        /// Minimum edge amplitude a caliper needs to report an edge, passed as measure_threshold.
        /// </summary>
        internal int threshold = 30;//卡尺阈值
        /// <summary>
        /// Centre of each ring that fitted a circle in the current ExeModule run; cleared before
        /// the ring loop.
        /// </summary>
        internal List<XY> circleCenter = new List<XY>();
        /// <summary>
        /// Published as 点位置集合; after a successful run it holds one entry, the centre rounded to 3
        /// decimals with U set to 0.
        /// </summary>
        internal List<XYU> L_result = new List<XYU>();
        /// <summary>
        /// Row, column and radius of the circle HALCON fitted. It is cleared for every ring, so
        /// after the loop it describes only the last ring. It is empty when that ring fitted
        /// nothing, which ExeModule treats as failure.
        /// </summary>
        internal List<double> circleresult = new List<double>();
        /// <summary>
        /// Number of edge points dropped before the least-squares refit, taken from those farthest
        /// from HALCON's circle; 0 skips the refit and uses HALCON's circle directly.
        /// </summary>
        internal int ignoreNum = 0;//忽略卡尺点数
        /// <summary>
        /// Edge transition passed as measure_transition; LoadFrom maps "negative" to combo index 0
        /// and any other value to 1.
        /// </summary>
        internal string polarity = "positive";//卡尺极性
        /// <summary>
        /// Edge selection passed as measure_select; LoadFrom maps first, last and all to combo
        /// indices 0, 1 and 2 and leaves the combo unchanged for other values.
        /// </summary>
        internal string edgeSelect = "all"; //卡尺取点位置
        /// <summary>
        /// Minimum fitting score, passed as min_score by ExeModule and Work; ShowContour does not
        /// set it.
        /// </summary>
        internal double minScore = 0.1;
        /// <summary>
        /// Scale applied only to values shown in the window, while outputs stay in pixels: a radius
        /// of 120.4 with Radiunum 0.05 shows 6.02.
        /// </summary>
        internal double Radiunum = 1;
        /// <summary>
        /// Number of calipers spread around the circle, passed as num_measures.
        /// </summary>
        internal int cliperNum = 30; //卡尺数量

        /// <summary>
        /// Result object filled at the end of a successful ExeModule and added to ResultsList; the
        /// same instance is reused on each run.
        /// </summary>
        [NonSerialized]
        private CommonResult commonResult = new CommonResult(); // 通用-单个
        /// <summary>
        /// List registered in unitCell.ResultsDic under the module name. GetImage empties it and
        /// ExeModule adds commonResult, so after a successful run it holds that run's entry.
        /// </summary>
        [NonSerialized]
        private List<CommonResult> ResultsList = new List<CommonResult>(); // 通用-集合对象


        /// <summary>
        /// Expected circle per ring as row, column and radius, rebuilt from L_regions[0] by
        /// ShowContour, ExeModule and Work; each of those adds to all three lists together, so
        /// their lengths match.
        /// </summary>
        internal List<HTuple> newExpecCircleRow = new List<HTuple>();
        internal List<HTuple> newExpectCircleCol = new List<HTuple>();
        internal List<HTuple> newExpectCircleRadius = new List<HTuple>();

        /// <summary>
        /// Pose at which the ROI in L_regions holds. The ROI is moved by the rigid transform from
        /// templatePose[0] to point1 so it follows the linked pose, and DataUp and LoadFrom reset
        /// this pose to point1. Starts with one entry at X 0, Y 0, so index 0 always exists.
        /// </summary>
        internal List<XYU> templatePose = new List<XYU>();
        /// <summary>
        /// Work keeps its brush loop running while this is true; Work itself never changes it.
        /// </summary>
        public bool drawMode = false;
        /// <summary>
        /// ROIs shown in the window. Only L_regions[0] is read, and its getModelData() gives row,
        /// column and radius in elements 0, 1 and 2; an empty list makes those reads throw.
        /// </summary>
        internal List<ROI> L_regions = new List<ROI>();
        /// <summary>
        /// Brush shape for mask editing; Work moves it so its area centre sits under the mouse.
        /// </summary>
        internal HRegion brush_region = new HRegion();
        /// <summary>
        /// Mask of pixels left out of measuring. Work adds the brush to it or removes the brush
        /// from it, and ExeModule and ShowContour measure the image minus this region.
        /// </summary>
        internal HRegion final_region = new HRegion();
        /// <summary>
        /// Linked poses from GetImage. A non-empty list makes ShowContour, LoadFrom and ExeModule
        /// move the ROI to point1, and ExeModule builds one ring per entry.
        /// </summary>
        internal List<XYU> L_result0 = new List<XYU>();
        /// <summary>
        /// Pose used when the linked output is a single XYU rather than a list.
        /// </summary>
        internal XYU L_result1 = new XYU();
        /// <summary>
        /// Current pose, taken from the first linked pose; it is the target of the
        /// template-to-current transform.
        /// </summary>
        internal XYU point1 =  new XYU();
        /// <summary>
        /// Reused by Work to translate the brush to the mouse position.
        /// </summary>
        private HHomMat2D homMat2D = new HHomMat2D();


        /// <summary>
        /// Links to the image output of the job selected in the job tree, loads that image and
        /// creates the default circular ROI. With an image, the centre sits at a quarter of the
        /// height and width and the radius is a tenth of the width, so a 2000 by 1600 image gives
        /// centre (400, 500) and radius 200. Without an image the ROI is (400, 500, 160). The brush
        /// starts as a circle of radius 30 at (50, 50).
        /// </summary>
        public FindCircle()
        {
            //设置链接模块
            Linkstring = Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).GetoneImage();
            UI_FindCircle.Instance.linkControls1.Text = Linkstring;
            GetImage();
            if (Image != null)
            {
                Image.GetImageSize(out HTuple width, out HTuple height);
                UI_FindCircle.Instance.hWindow_Final1.viewWindow.genCircle(height.D / 4, width.D / 4, width.D / 10, ref L_regions);
            }
            else
            {
                UI_FindCircle.Instance.hWindow_Final1.viewWindow.genCircle(400, 500, 160, ref L_regions);
            }
            // Hands the same list object to the window, so both refer to one ROI list.
            UI_FindCircle.Instance.regions = L_regions;
           
            XYU templatePose1 = new XYU();

            templatePose1.Point.X = 0;
            templatePose1.Point.Y = 0;
            templatePose.Add(templatePose1);

            brush_region.GenCircle(50, 50, 30);
            // Empty mask: nothing is left out of measuring until the user paints a mask in Work.
            final_region.GenEmptyObj();
        }

        //释放内存
        public override bool Clearmemory()
        {
            try
            {
				// Holds nothing to release, so it reports success.
				return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
		
        /// <summary>
        /// 提取模块链接和参数
        /// </summary>
        /// <returns></returns>
        public bool GetImage()
        {

            // Returns false when the first linked pose sits at exactly (0, 0) or when any step
            // throws. A missing image or pose link is not a failure here; ExeModule checks Image
            // separately.
            try
            {
                //执行当前模块的所有SDK方法和数据
                if (this.unitCell == null)
                {
                    // Resolved once per object; unitCell is NonSerialized, so after loading it is
                    // null and is found again here.
                    this.unitCell = this.GetJoeName();
                }

                // Both fields are NonSerialized and come back null after loading, so they are
                // recreated before use.
                if (commonResult == null)
                    commonResult = new CommonResult();
                if (ResultsList == null)
                    ResultsList = new List<CommonResult>();
                if (ResultsList.Count > 0)
                    ResultsList.Clear();
                if (unitCell.ResultsDic == null)
                    unitCell.ResultsDic = new Dictionary<string, List<CommonResult>>();

                // Registers ResultsList on first use. Otherwise it empties whatever list is
                // registered, so the entry stays empty until ExeModule stores this run's result.
                if (!unitCell.ResultsDic.ContainsKey(ModuleParam.ModuleName))
                {
                    unitCell.ResultsDic.Add(ModuleParam.ModuleName, ResultsList);
                }
                else
                {
                    unitCell.ResultsDic[ModuleParam.ModuleName].Clear();
                }



                if (Linkstring != null)
                {
                    // The translated name replaces Linkstring and is then looked up among the
                    // station's outputs.
                    Linkstring = Machine.TranslationStr(Linkstring);
                    linkedImage = this.unitCell.GeOutPutParamByName(Linkstring, UI_FindCircle.Instance.linkControls1.DataType);
                    // A null lookup result casts to null, while an object of another type throws
                    // and lands in the outer catch.
                    this.Image = (HImage)linkedImage;
                    if (this.Image != null)
                    {
                        // An image that is not initialized is treated as no image.
                        if (!this.Image.IsInitialized())
                        {
                            this.Image = null;
                        }
                    }
                }

                if (Linkstring0 != null)
                {
                    Linkstring0 = Machine.TranslationStr(Linkstring0);
                    linkedPose = this.unitCell.GeOutPutParamByName(Linkstring0, UI_FindCircle.Instance.linkControls2.DataType);
                    // Missing pose output: the code reports it and unlinks it by clearing
                    // Linkstring0 and the link control.
                    if (linkedPose == null)
                    {
						switch (Machine.language)
						{
							case Language.中文:
								UI_Out.M_instance.Output("链接模块不存在", Color.Red);
								break;
							case Language.英语:
								UI_Out.M_instance.Output("The link module does not exist", Color.Red);
								break;
							case Language.日本人:
								UI_Out.M_instance.Output("リンクモジュール存在せず", Color.Red);
								break;
							case Language.泰国:
								UI_Out.M_instance.Output("ไม่มีโมดูลลิงค์", Color.Red);
								break;
						}
						this.Linkstring0 = null;
                        UI_FindCircle.Instance.linkControls2.Text = "";
                    }
                    else
                    {
                        try
                        {
                            // A list is tried first. If the output is a single XYU this cast
                            // throws, and the catch uses the single pose instead.
                            L_result0 = (List<XYU>)linkedPose;
                            if (L_result0.Count > 0)
                            {
                                // A first pose at exactly (0, 0) counts as not found. GetImage
                                // returns false before the image is shown, and point1 keeps its
                                // earlier value.
                                if (L_result0[0].Point.X == 0 && L_result0[0].Point.Y == 0)
                                {
                                    return false;
                                }
                                // Only the first pose is taken; later transforms use its X and Y
                                // as row and column.
                                point1.Point.X = L_result0[0].Point.X;
                                point1.Point.Y = L_result0[0].Point.Y;
                                point1.U= L_result0[0].U;
                            }
                        }
                        catch
                        {
                            // A value that is neither a list nor an XYU makes this cast throw too,
                            // which reaches the outer catch.
                            L_result1  = (XYU)linkedPose;
                            point1.Point.X = L_result1.Point.X;
                            point1.Point.Y = L_result1.Point.Y;
                            point1.U = L_result1.U;
                            // The ROI follows only while L_result0 holds a pose, so the single
                            // pose is kept there too.
                            L_result0 = new List<XYU> { L_result1 };
                        }
                    }
                }

                if (Image != null)
                {
                    // The image is shown in the configuration window only while the window is
                    // visible and the job selected in the tree is this module's station.
                    if (UI_FindCircle.Instance.Visible == true)
                    {
                        if (unitCell.jobName == Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).jobName)
                        {
                            UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);
                        }
                    }
                }


                return true;
            }
            catch
            {
				// Any exception, including a bad cast, reports the failure in the current language
				// and returns false.
				switch (Machine.language)
				{
					case Language.中文:
						UI_Out.M_instance.Output("获取对象失败", Color.Red);
						break;
					case Language.英语:
						UI_Out.M_instance.Output("Failed to get the object", Color.Red);
						break;
					case Language.日本人:
						UI_Out.M_instance.Output("オブジェクト取得失敗", Color.Red);
						break;
					case Language.泰国:
						UI_Out.M_instance.Output("รับวัตถุล้มเหลว", Color.Red);
						break;
				}
				return false;
            }
        }

        /// <summary>
        /// When a pose is linked, the current pose becomes the new template. The ROI as it stands
        /// is then taken to belong to that pose, and later runs move it only by the change from
        /// this pose. Without a link it does nothing.
        /// </summary>
        internal void DataUp()
        {
            if (L_result0.Count != 0)
            {
                templatePose.Clear();
                XYU currentPoint = new XYU();
                currentPoint.Point.X = point1.Point.X;
                currentPoint.Point.Y = point1.Point.Y;
                currentPoint.U = point1.U;
                templatePose.Add(currentPoint);
            }
        }

        //将对应属性赋值到界面
        internal void LoadFrom()
        {
            // Moves the ROI to the current pose, redraws it with a preview, rebases the template
            // and copies the settings into the window controls. Any exception is logged, and the
            // controls not yet set keep their values.
            try
            {
                HTuple row = new HTuple();
                HTuple col = new HTuple();
                HTuple radius = new HTuple();
                if (L_result0.Count != 0)
                {

                    // Rigid transform from the template pose to the current pose, with X as row
                    // and Y as column, and HALCON takes the angles in radians. Template (100, 200,
                    // 0) and current (110, 190, 0) move an ROI centre at (300, 300) to (310, 290).
                    HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out HTuple ho_HomMat2D);
                    HOperatorSet.AffineTransPixel(ho_HomMat2D, L_regions[0].getModelData()[0], L_regions[0].getModelData()[1], out row, out col);
                    // The radius is kept, since a rigid transform does not scale.
                    radius = L_regions[0].getModelData()[2].D;
                }
                else
                {
                    row = L_regions[0].getModelData()[0];
                    col = L_regions[0].getModelData()[1];
                    radius = L_regions[0].getModelData()[2];
                }


                if (Image != null)
                {
                    UI_FindCircle.Instance.hWindow_Final1.ClearWindow();
                    UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);
                    // Both branches rebuild the ROI at the transformed position; clearing first
                    // leaves the new circle at index 0.
                    if (L_regions.Count == 0)
                    {
                        UI_FindCircle.Instance.hWindow_Final1.viewWindow.genCircle(row, col, radius, ref L_regions);
                        UI_FindCircle.Instance.regions = L_regions;
                    }
                    else
                    {
                        L_regions.Clear();
                        UI_FindCircle.Instance.hWindow_Final1.viewWindow.genCircle(row, col, radius, ref L_regions);
                        UI_FindCircle.Instance.regions = L_regions;
                    }
                    // trans is false because the ROI was already moved to the current pose above.
                    this.ShowContour(false,false);
                }
                else
                    UI_FindCircle.Instance.hWindow_Final1.ClearWindow();



                // This must come after the transform. The ROI now sits at point1, so the template
                // is set to point1 and the same pose change is not applied twice.
                if (L_result0.Count != 0)
                {
                    templatePose.Clear();
                    XYU currentPoint = new XYU();
                    currentPoint.Point.X = point1.Point.X;
                    currentPoint.Point.Y = point1.Point.Y;
                    currentPoint.U = point1.U;
                    templatePose.Add(currentPoint);
                }
                switch (edgeSelect)
                {
                    case "first":
                        UI_FindCircle.Instance.cbx_edgeSelect.SelectedIndex = 0;
                        break;
                    case "last":
                        UI_FindCircle.Instance.cbx_edgeSelect.SelectedIndex = 1;
                        break;
                    case "all":
                        UI_FindCircle.Instance.cbx_edgeSelect.SelectedIndex = 2;
                        break;
                }
                UI_FindCircle.Instance.numericUpDown1.Value = minScore;
                UI_FindCircle.Instance.tbx_ringRadiusLength.Value = ringRadiusLength;
                UI_FindCircle.Instance.tbx_threshold.Value = threshold;
                UI_FindCircle.Instance.tbx_caliperNum.Value = cliperNum;
                UI_FindCircle.Instance.cbx_polarity.SelectedIndex = polarity == "negative" ? 0 : 1;
                UI_FindCircle.Instance.checkBox2.Checked = displayCaliper;
                UI_FindCircle.Instance.checkBox3.Checked = displayFeature;
                UI_FindCircle.Instance.checkBox4.Checked = displayCircle;
                UI_FindCircle.Instance.checkBox5.Checked = displayCircleCenter;

                UI_FindCircle.Instance.numericUpDown2.Value = caliperWidth;
                UI_FindCircle.Instance.textBox2.Value = ignoreNum;
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
            }
        }

        /// <summary>
        /// Preview that builds a one-ring metrology model from L_regions[0], measures the image
        /// minus the mask and draws calipers, edge points and the fitted circle in the
        /// configuration window. With trans true and a linked pose, the ring is first moved by the
        /// template-to-current transform. It returns at once without an image, and any exception is
        /// swallowed, leaving the window partly drawn.
        /// </summary>
        internal void ShowContour(bool showROI,bool trans = true)
        {
            try
            {
                if (Image == null)
                    return;
                if (L_result0.Count != 0)
                {
                    if (trans)
                    {
                        newExpecCircleRow.Clear();
                        newExpectCircleCol.Clear();
                        newExpectCircleRadius.Clear();
                        HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out HTuple ho_HomMat2D);
                        HOperatorSet.AffineTransPixel(ho_HomMat2D, L_regions[0].getModelData()[0], L_regions[0].getModelData()[1], out HTuple row, out HTuple col);
                        newExpecCircleRow.Add(row);
                        newExpectCircleCol.Add(col);
                        newExpectCircleRadius.Add(L_regions[0].getModelData()[2].D);
                    }
                    else
                    {
                        newExpecCircleRow.Clear();
                        newExpectCircleCol.Clear();
                        newExpectCircleRadius.Clear();
                        newExpecCircleRow.Add(L_regions[0].getModelData()[0]);
                        newExpectCircleCol.Add(L_regions[0].getModelData()[1]);
                        newExpectCircleRadius.Add(L_regions[0].getModelData()[2]);
                    }
                }
                else
                {
                    newExpecCircleRow.Clear();
                    newExpectCircleCol.Clear();
                    newExpectCircleRadius.Clear();
                    newExpecCircleRow.Add(L_regions[0].getModelData()[0]);
                    newExpectCircleCol.Add(L_regions[0].getModelData()[1]);
                    newExpectCircleRadius.Add(L_regions[0].getModelData()[2]);
                }
                HMetrologyModel model = new HMetrologyModel();
                model.CreateMetrologyModel();
                Image.GetImageSize(out HTuple width,out HTuple height);
                model.SetMetrologyModelImageSize((int)width[0], (int)height[0]);
                // After the radius come measure_length1, measure_length2 of 5, sigma 1 and
                // threshold 30; the SetMetrologyObjectParam calls below replace all of them except
                // sigma with the module's settings.
                model.AddMetrologyObjectCircleMeasure(newExpecCircleRow[0], newExpectCircleCol[0], newExpectCircleRadius[0], ringRadiusLength,5, 1, 30, new HTuple(), new HTuple());
                
                //根据点击对话框中的参数对应，设置其参数值（卡尺极性）
                model.SetMetrologyObjectParam("all", "measure_transition", polarity);
                //根据点击对话框中的参数对应，设置其参数值（卡尺数量）
                model.SetMetrologyObjectParam("all", "num_measures", cliperNum);
                //设置卡尺参数（卡尺半径长度）
                model.SetMetrologyObjectParam("all", "measure_length1", ringRadiusLength);
                //设置卡尺参数（卡尺宽度）
                model.SetMetrologyObjectParam("all", "measure_length2", caliperWidth);
                //设置卡尺参数（卡尺阈值）
                model.SetMetrologyObjectParam("all", "measure_threshold", threshold);
                //设置卡尺参数（卡尺取点位置）
                model.SetMetrologyObjectParam("all", "measure_select", edgeSelect);

                // The mask is cut out of a full-image rectangle, and only what remains is
                // measured; a null final_region measures the whole image.
                if (final_region != null)
                {
                    Image.GetImageSize(out HTuple width2, out HTuple height2);
                    HRegion rect = new HRegion();
                    rect.GenRectangle1(0, 0, height2, width2);
                    rect = rect.Difference(final_region);

                    HImage ho_ImageReduced = Image.ReduceDomain(rect);
                    ho_ImageReduced = ho_ImageReduced.CropDomain();
                    model.ApplyMetrologyModel(ho_ImageReduced);
                }
                else
                {
                    model.ApplyMetrologyModel(Image);
                }
                HXLDCont xldCont = model.GetMetrologyObjectMeasures("all", "all", out HTuple row1, out HTuple column);
                UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.ClearWindow();
                UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);
                if (showROI)
                {
                  
                    UI_FindCircle.Instance.hWindow_Final1.viewWindow.displayROI(L_regions);
                    UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont, "blue");
                }
                // The cross size grows with the visible height: a 900-row view gives 900 / 90 + 1
                // = 11 pixels.
                if (displayFeature)
                {
                    xldCont = model.GetMetrologyObjectMeasures("all", "all", out HTuple row, out HTuple column1);
                    HXLDCont xldCont1 = new HXLDCont();
                    UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.GetPart(out HTuple hv_Row11, out HTuple hv_Column11, out HTuple hv_Row21, out HTuple hv_Column21);
                    xldCont1.GenCrossContourXld(row1, column, (hv_Row21 - hv_Row11) / 90.0 + 1, 0);
                    UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont1, "orange");
                }
                //显示结果圆
                // 1.5 is the point spacing of the result contour. The contour is empty when no
                // circle was fitted.
                HXLDCont resultContour = model.GetMetrologyObjectResultContour("all", "all", 1.5);
                UI_FindCircle.Instance.hWindow_Final1.DispObj(resultContour, "green");
                model.ClearMetrologyModel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scores the roundness of the edge points (row, col) against the fitted centre (circleRow,
        /// circleCol). Radii are point-to-centre distances. A diameter is the sum of the
        /// radii of point i and point i+n/2, which treats those two points as opposite each other.
        /// That holds only when the points come in angular order and are spread evenly around the
        /// circle.
        /// </summary>
        internal void Judge(HTuple row, HTuple col, double circleRow, double circleCol, double circleRadius)
        {
            // The extreme-point positions start at 0 and are set by the first point, since any
            // distance is below 100000000 and any positive distance is above 0.
            double minRadiusRow = 0, minRadiusCol = 0, maxRadiusRow = 0, maxRadiusCol = 0, pointsOutside = 0;
            double minRadius = 100000000, maxRadius = 0;
            double radius, oppositeRadius, diameter;
            double minD = 100000000, maxD = 0, averageD = 0;
            for (int i = 0; i < row.Length; i++)
            {
                radius = Math.Sqrt((row[i] - circleRow) * (row[i] - circleRow) +
                    (col[i] - circleCol) * (col[i] - circleCol));//所有点到圆心距离
                if (radius > maxRadius)//最大半径
                {
                    maxRadiusRow = row[i];
                    maxRadiusCol = col[i];
                    maxRadius = radius;
                }
                if (radius < minRadius)//最小半径
                {
                    minRadiusRow = row[i];
                    minRadiusCol = col[i];
                    minRadius = radius;
                }
                if (radius > circleRadius)
                {
                    pointsOutside++;
                }//大于理想半径
            }
            // Pairs point i with point i + n/2, and with an odd count the last point has no
            // partner. Distances 10, 11, 10, 9 pair into diameters 20 and 20, so roundness is 0
            // while the radii range from 9 to 11.
            for (int i = 0; i < row.Length / 2; i++)
            {
                //圆上某个点两端所有点到圆心的距离之和
                radius = Math.Sqrt((row[i] - circleRow) * (row[i] - circleRow) + (col[i] - circleCol) * (col[i] - circleCol));
                oppositeRadius = Math.Sqrt((row[i + row.Length / 2] - circleRow) * (row[i + row.Length / 2] - circleRow) + (col[i + row.Length / 2] - circleCol) * (col[i + row.Length / 2] - circleCol));
                diameter = radius + oppositeRadius;
                if (diameter > maxD)
                {
                    maxD = diameter; //最大直径
                }
                if (diameter < minD)
                {
                    minD = diameter; //最小直径
                }
                averageD += diameter;
            }
            //平均直径
            averageD = averageD / (row.Length / 2);

            HTuple Row11, Column11, Row21, Column21;
            HOperatorSet.GetPart(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out Row11, out Column11, out Row21, out Column21);
            HRegion minRadiusMark = new HRegion();
            HRegion maxRadiusMark = new HRegion();
            // Marks the points of smallest and largest radius with 20-pixel circles, drawn white
            // and red only while the window is visible.
            minRadiusMark.GenCircle(minRadiusRow, minRadiusCol, 20);//最小半径
            maxRadiusMark.GenCircle(maxRadiusRow, maxRadiusCol, 20);//最大半径

            if (UI_FindCircle.Instance.Visible)
            {
                // Window values are scaled by Radiunum, while the outputs below stay in pixels.
                UI_FindCircle.Instance.cNumeric5.Value = Math.Round(minRadius * Radiunum, 5).ToString();//最小半径
                UI_FindCircle.Instance.cNumeric6.Value = Math.Round(maxRadius * Radiunum, 5).ToString();//最大半径
                UI_FindCircle.Instance.cNumeric4.Value = Math.Round((maxD - minD) * Radiunum, 5).ToString();//圆度

                UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.SetDraw("fill");
                UI_FindCircle.Instance.hWindow_Final1.DispObj(minRadiusMark, "white");
                UI_FindCircle.Instance.hWindow_Final1.DispObj(maxRadiusMark, "red");
            }
            // Roundness is the spread of the paired diameters, maximum minus minimum, rounded to 5
            // decimals like the other outputs.
            AddOutPutParam("圆度", DataType.双精度浮点型.ToString(), Math.Round(maxD - minD, 5));
            AddOutPutParam("最小半径", DataType.双精度浮点型.ToString(), Math.Round(minRadius, 5));
            AddOutPutParam("最大半径", DataType.双精度浮点型.ToString(), Math.Round(maxRadius, 5));
            AddOutPutParam("最大直径", DataType.双精度浮点型.ToString(), Math.Round(maxD, 5));
            AddOutPutParam("最小直径", DataType.双精度浮点型.ToString(), Math.Round(minD, 5));
            AddOutPutParam("平均直径", DataType.双精度浮点型.ToString(), Math.Round(averageD, 5));
        }


        /// <summary>
		/// 拟合圆心
		/// </summary>
		/// <param name="X">区域</param>
		/// <param name="Y">区域</param> 
		/// <returns></returns> 
		public Circle LeastSquaresFit(double[] X, double[] Y)
        {
            // Algebraic least-squares fit of x² + y² + a·x + b·y + c = 0. Three points are the
            // fewest that fix a circle, so fewer return null. Y must hold at least as many values
            // as X.
            if (X.Length < 3)
            {
                return null;
            }
            double centerX = 0;
            double centerY = 0;
            double radius = 0;

            double X1 = 0;
            double Y1 = 0;
            double X2 = 0;
            double Y2 = 0;
            double X3 = 0;
            double Y3 = 0;
            double X1Y1 = 0;
            double X1Y2 = 0;
            double X2Y1 = 0;
            int Count = X.Length;
            // Accumulates the power sums that the normal equations need.
            for (int i = 0; i < Count; i++)
            {
                double x = X[i];
                double y = Y[i];
                double x2 = x * x;
                double y2 = y * y;
                X1 = X1 + x;
                Y1 = Y1 + y;
                X2 = X2 + x2;
                Y2 = Y2 + y2;
                X3 = X3 + x2 * x;
                Y3 = Y3 + y2 * y;
                X1Y1 = X1Y1 + x * y;
                X1Y2 = X1Y2 + x * y2;
                X2Y1 = X2Y1 + x2 * y;
            }
            double C, D, E, G, H;
            double a11, b11, c11;
            C = Count * X2 - X1 * X1;
            D = Count * X1Y1 - X1 * Y1;
            E = Count * X3 + Count * X1Y2 - (X2 + Y2) * X1;
            G = Count * Y2 - Y1 * Y1;
            H = Count * X2Y1 + Count * Y3 - (X2 + Y2) * Y1;
            // Solves the 2x2 normal equations for a and b by Cramer's rule; when all points lie on
            // one line, C·G − D·D is 0 and the results are not finite.
            a11 = (H * D - E * G) / (C * G - D * D);
            b11 = (H * C - E * D) / (D * D - G * C);
            c11 = -(a11 * X1 + b11 * Y1 + X2 + Y2) / Count;
            // The centre is (−a/2, −b/2) and the radius √(a² + b² − 4c)/2. The points (1,0),
            // (0,1), (−1,0), (0,−1) give a = b = 0 and c = −1, so the centre is (0, 0) and the
            // radius 1.
            centerX = a11 / (-2);
            centerY = b11 / (-2);
            radius = Math.Sqrt(a11 * a11 + b11 * b11 - 4 * c11) / 2;
            Circle circle = new Circle();
            // ExeModule passes rows as X and columns as Y, so X and Y of the result are row and
            // column.
            circle.X = centerX;
            circle.Y = centerY;
            circle.R = radius;
            return circle;
        }

        /// <summary>
        /// 运行程序，将接收到的图片进行查找边缘
        /// </summary>
        public override bool ExeModule()
        {
            // Returns true only when the last ring fitted a circle. RunStatic is set true on entry
            // and false on each failure return except the uninitialized-image return at the end;
            // it is not reset on success.
            try
            {
                RunStatic = true;

                // The run reads and writes controls of the configuration window, so it stops when
                // that window has no instance.
                if (UI_FindCircle.Instance == null)
                {
                    switch (Machine.language)
                    {
                        case Language.中文:
                            UI_Out.M_instance.OutputMsg("未实例，需要重新配置参数", Color.Red);
                            break;
                        case Language.英语:
                            UI_Out.M_instance.OutputMsg("No instance, the parameters need to be reconfigured", Color.Red);
                            break;
                        case Language.日本人:
                            UI_Out.M_instance.OutputMsg("未インスタンス化、パラメータ再設定必要", Color.Red);
                            break;
                        case Language.泰国:
                            UI_Out.M_instance.OutputMsg("ยังไม่ได้สร้างอินสแตนซ์ ต้องกำหนดค่าพารามิเตอร์ใหม่", Color.Red);
                            break;
                    }
                    RunStatic = false;
                    return false;
                }
                // GetImage always runs here. Its failure stops the run only when Runtool is false,
                // and the image check below still applies.
                if (!this.GetImage() && !Runtool)
                {
                    switch (Machine.language)
                    {
                        case Language.中文:
                            UI_Out.M_instance.OutputMsg("获取参数失败", Color.Red);
                            break;
                        case Language.英语:
                            UI_Out.M_instance.OutputMsg("Failed to get the parameter", Color.Red);
                            break;
                        case Language.日本人:
                            UI_Out.M_instance.OutputMsg("パラメータ取得失敗", Color.Red);
                            break;
                        case Language.泰国:
                            UI_Out.M_instance.OutputMsg("รับพารามิเตอร์ล้มเหลว", Color.Red);
                            break;
                    }
                    RunStatic = false;
                    return false;
                }
                if (this.Image == null)
                {
                    switch (Machine.language)
                    {
                        case Language.中文:
                            UI_Out.M_instance.Output("无图像输入", Color.Red);
                            break;
                        case Language.英语:
                            UI_Out.M_instance.Output("None Image", Color.Red);
                            break;
                        case Language.日本人:
                            UI_Out.M_instance.Output("画像入力なし", Color.Red);
                            break;
                        case Language.泰国:
                            UI_Out.M_instance.Output("ไม่มีภาพอินพุต", Color.Red);
                            break;
                    }
                    RunStatic = false;
                    return false;
                }
                // Image is known to be non-null here; an image that is not initialized skips
                // measuring and falls through to the end of the method.
                if (Image != null && Image.IsInitialized())
                {
                    if (updateImage)
                    {
                        if (Runtool)
                            UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);//将图像以及检测结果在UI界面上显示出来
                    }

                    //把卡尺ROI框旋转成实际的位置
                    newExpecCircleRow.Clear();
                    newExpectCircleCol.Clear();
                    newExpectCircleRadius.Clear();
                    // With linked poses there is one ring per entry, but every ring uses
                    // templatePose[0] and point1, so all rings are the same circle moved to the
                    // current pose. Without a link there is one ring at the ROI as drawn.
                    if (L_result0.Count != 0)
                    {
                        for (int i = 0; i < L_result0.Count; i++)
                        {
                            HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out HTuple ho_HomMat2D);
                            HOperatorSet.AffineTransPixel(ho_HomMat2D, L_regions[0].getModelData()[0], L_regions[0].getModelData()[1], out HTuple row, out HTuple col);
                            newExpecCircleRow.Add(row);
                            newExpectCircleCol.Add(col);
                            newExpectCircleRadius.Add(L_regions[0].getModelData()[2].D);
                        }

                    }
                    else
                    {
                        newExpecCircleRow.Add(L_regions[0].getModelData()[0]);
                        newExpectCircleCol.Add(L_regions[0].getModelData()[1]);
                        newExpectCircleRadius.Add(L_regions[0].getModelData()[2]);
                    }

                    // Only rings that take the ignoreNum path add an entry to refitCircles; the
                    // list lives only for this run.
                    circleCenter.Clear();
                    List<Circle> refitCircles = new List<Circle>();
                    for (int ring = 0; ring < newExpectCircleCol.Count; ring++)
                    {
                        // A new model per ring, freed at the end of whichever ignoreNum branch
                        // handles it.
                        HMetrologyModel model = new HMetrologyModel();
                        //创建模型
                        model.CreateMetrologyModel();
                        Image.GetImageSize(out HTuple width, out HTuple height);
                        //构建模型
                        model.SetMetrologyModelImageSize((int)width[0], (int)height[0]);

                        //用指定卡尺的最终参数,在指定的模型句柄中添加测量对象
                        model.AddMetrologyObjectCircleMeasure(newExpecCircleRow[ring], newExpectCircleCol[ring], newExpectCircleRadius[ring], ringRadiusLength, 5, 1, 30, new HTuple(), new HTuple());//绘制ROI框
                        // Overwritten for each ring, so it ends with the last ring's centre.
                        LastExpectRow = newExpecCircleRow[ring]; //区域中心位置Y
                        LastExpectCol = newExpectCircleCol[ring]; //区域中心位置X

                        //根据点击对话框中的参数对应，设置其参数值（卡尺极性）
                        model.SetMetrologyObjectParam("all", "measure_transition", polarity);
                        //根据点击对话框中的参数对应，设置其参数值（卡尺数量）
                        model.SetMetrologyObjectParam("all", "num_measures", cliperNum);
                        //设置卡尺参数（卡尺半径长度）
                        model.SetMetrologyObjectParam("all", "measure_length1", ringRadiusLength);
                        //设置卡尺参数（卡尺宽度）
                        model.SetMetrologyObjectParam("all", "measure_length2", caliperWidth);
                        //设置卡尺参数（卡尺阈值）
                        model.SetMetrologyObjectParam("all", "measure_threshold", threshold);
                        //设置卡尺参数（卡尺取点位置）
                        model.SetMetrologyObjectParam("all", "measure_select", edgeSelect);
                        //设置卡尺参数（卡尺忽略噪点）
                        model.SetMetrologyObjectParam("all", "min_score", minScore);
                        //查找图像中模型中的卡尺边缘
                        if (final_region != null && final_region.IsInitialized())
                        {
                            Image.GetImageSize(out HTuple width2, out HTuple height2);

                            if (width2 * height2 > 1)
                            {
                                HRegion rect = new HRegion();
                                rect.GenRectangle1(0, 0, height2, width2);
                                rect = rect.Difference(final_region);
                                HImage ho_ImageReduced = Image.ReduceDomain(rect);
                                if (ho_ImageReduced != null && ho_ImageReduced.IsInitialized())
                                {
                                    ho_ImageReduced = ho_ImageReduced.CropDomain();
                                    model.ApplyMetrologyModel(ho_ImageReduced);
                                }
                            }
                        }
                        else
                        {
                            model.ApplyMetrologyModel(Image);
                        }

                        //运行模型
                        if (displayCaliper)
                        {
                            contours = model.GetMetrologyObjectMeasures("all", "all", out HTuple row1, out HTuple column);

                            if (Runtool)
                                UI_FindCircle.Instance.hWindow_Final1.DispObj(contours, "blue");//显示卡尺

                            else
                            {
                                if (Solution.starfrom)
                                {
                                    if (!Operatoolrun)
                                        GetImageWindowControl().hwc_imageWindow.DispObj(contours, "blue");
                                }
                            }
                        }
                        // For a circle, all_param gives row, column and radius, so three or more
                        // values mean a circle was fitted and an empty tuple means it failed.
                        HTuple results = model.GetMetrologyObjectResult("all", "all", "result_type", "all_param");
                        HXLDCont resultContour = model.GetMetrologyObjectResultContour("all", "all", 1.5);
                        // Cleared per ring, so only the last ring's circle survives the loop.
                        if (circleresult != null)
                            circleresult.Clear();
                        else
                            circleresult = new List<double>();
                        if (ignoreNum == 0)//直接拟合
                        {
                            if (results.Length >= 3)
                            {
                                XY XY0 = new XY();
                                XY0.X = (double)results[0];
                                XY0.Y = (double)results[1];
                                circleCenter.Add(XY0);
                                //记录圆结果
                                circleresult.Add((double)results[0]);
                                circleresult.Add((double)results[1]);
                                circleresult.Add((double)results[2]);
                                //=============显示结果圆心================
                                if (displayCircleCenter)
                                {
                                    HXLDCont xldCont1 = new HXLDCont();
                                    HOperatorSet.GetPart(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1, out HTuple Column1, out HTuple Row2, out HTuple Column2);
                                    // The centre cross is larger than the edge-point crosses: a
                                    // 900-row view gives 900 / 20 + 1 = 46 pixels.
                                    xldCont1.GenCrossContourXld(XY0.X, XY0.Y, (Row2 - Row1) / 20.0 + 1, 0);
                                    HXLD centerCross = new HXLD(xldCont1);
                                    //发布结果值
                                    List<HXLD> L_XLDs = new List<HXLD>();
                                    L_XLDs.Add(centerCross);
                                    this.AddOutPutParam("卡尺点", DataType.圆对象集合.ToString(), L_XLDs);
                                    // The cross is red when jobName equals the fixed name compared
                                    // here, and green otherwise.
                                    if (Runtool)
                                        UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont1, jobName == "查找大圆" ? "red":"green");
                                    else
                                    {
                                        if (Solution.starfrom)
                                        {
                                            if (!Operatoolrun)
                                            GetImageWindowControl().hwc_imageWindow.DispObj(xldCont1, jobName == "查找大圆" ? "red" : "green");
                                        }
                                    }
                                }
                            }
                            // Edge points used for the fit, with Coordx holding rows and Coordy
                            // columns.
                            contours = model.GetMetrologyObjectMeasures("all", "all", out HTuple Coordx, out HTuple Coordy);
                            // Roundness figures are computed only when a circle was fitted, from
                            // the edge points in the order HALCON returns them.
                            if (results.Length >= 3)
                            {
                                //=========可以计算自动计算评估值===============
                                Judge(Coordx, Coordy, (double)results[0],(double)results[1],(double)results[2]);
                                //反馈各个参数到公共区域
                                this.AddOutPutParam("圆轮廓X坐标", DataType.圆对象X坐标集合.ToString(), Coordx);
                                this.AddOutPutParam("圆轮廓Y坐标", DataType.圆对象X坐标集合.ToString(), Coordy);
                            }

                            //显示拟合特征
                            if (displayFeature)
                            {
                                HXLDCont xldCont1 = new HXLDCont();
                                HOperatorSet.GetPart(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1, out HTuple Column1, out HTuple Row2, out HTuple Column2);
                                xldCont1.GenCrossContourXld(Coordx, Coordy, (Row2 - Row1) / 90.0 + 1, 0);

                                HXLD featureCrosses = new HXLD(xldCont1);
                                //发布结果值
                                List<HXLD> L_XLDs = new List<HXLD>();
                                L_XLDs.Add(featureCrosses);
                                this.AddOutPutParam("拟合点", DataType.点对象集合.ToString(), L_XLDs);
                                if (Runtool)
                                    UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont1, "orange");//显示拟合点
                                else
                                {
                                    if (Solution.starfrom)
                                    {
                                        if (!Operatoolrun)
                                        //显示拟合点
                                        GetImageWindowControl().hwc_imageWindow.DispObj(xldCont1, "orange"); 
                                    }
                                }
                            }

                            //显示结果圆
                            if (displayCircle)
                            {
                                if (Runtool)
                                    UI_FindCircle.Instance.hWindow_Final1.DispObj(resultContour, "green");
                                else
                                {
                                    if (Solution.starfrom)
                                    {
                                        if (!Operatoolrun)
                                            GetImageWindowControl().hwc_imageWindow.DispObj(resultContour, "green");
                                    }
                                }
                            }
                            // Published even when no circle was fitted, in which case the contour
                            // is empty.
                            HXLD resultCircle = new HXLD(resultContour);
                            //发布结果值
                            this.AddOutPutParam("结果圆", DataType.圆对象.ToString(), resultCircle);
                            HOperatorSet.ClearMetrologyModel(model);
                        }
                        else
                        {
                            // With ignoreNum above 0, HALCON's circle still goes into circleCenter
                            // and circleresult, so the published centre and radius come from it.
                            // The least-squares refit below is only drawn.
                            if (results.Length >= 3)
                            {
                                XY xy = new XY();
                                xy.X = (double)results[0];
                                xy.Y = (double)results[1];

                                circleCenter.Add(xy);
                                //记录圆结果
                                circleresult.Add((double)results[0]);
                                circleresult.Add((double)results[1]);
                                circleresult.Add((double)results[2]);

                                HXLDCont xldCont2 = new HXLDCont();
                                //相机中显示结果圆心
                                if (Runtool)
                                {
                                    HOperatorSet.GetPart(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1, out HTuple Column1, out HTuple Row2, out HTuple Column2);
                                    xldCont2.GenCrossContourXld(xy.X, xy.Y, (Row2 - Row1) / 90.0 + 1, 0);
                                    UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont2, "green"); 
                                }
                                else
                                {
                                   HOperatorSet.GetPart(GetImageWindowControl().hwc_imageWindow.getHWindowControl().HalconWindow, out HTuple Row1, out HTuple Column1, out HTuple Row2, out HTuple Column2); 
                                   xldCont2.GenCrossContourXld(xy.X, xy.Y, (Row2 - Row1) / 90.0 + 1, 0); 
                                   if (Solution.starfrom)
                                   {
                                       if (!Operatoolrun)
                                           GetImageWindowControl().hwc_imageWindow.DispObj(xldCont2, "green"); 
                                   }
                                }
                            }



                            //显示结果圆
                            if (displayCircle)
                            {
                                if (Runtool)
                                    UI_FindCircle.Instance.hWindow_Final1.DispObj(resultContour, "green");
                                else
                                {
                                    if (!Operatoolrun)
                                        GetImageWindowControl().hwc_imageWindow.DispObj(resultContour, "green");
                                }
                            }
                            contours = model.GetMetrologyObjectMeasures("all", "all", out HTuple Coordx, out HTuple Coordy);

                            // Distance of every edge point to HALCON's result contour, the measure
                            // used to pick which points to drop.
                            List<EdgePoint> allInfos = new List<EdgePoint>();
                            //计算每个拟合点到结果圆的距离
                            for (int i = 0; i < Coordx.TupleLength(); i++)
                            {
                                HOperatorSet.DistancePc(resultContour, Coordx[i], Coordy[i], out HTuple distance, out HTuple angle);
                                EdgePoint info = new EdgePoint();
                                info.row = (double)Coordx[i];
                                info.col = (double)Coordy[i];
                                info.distance = distance.D;
                                allInfos.Add(info);
                            }

                            // Exchange sort by ascending distance, so the points to drop end up
                            // last.
                            EdgePoint tmp;
                            //排序
                            for (int i = 0; i < allInfos.Count - 1; i++)
                            {
                                for (int j = i + 1; j < allInfos.Count; j++)
                                {
                                    if (allInfos[i].distance > allInfos[j].distance)
                                    {
                                        tmp = allInfos[i];
                                        allInfos[i] = allInfos[j];
                                        allInfos[j] = tmp;
                                    }
                                }
                            }
                            // Keeps the Count − ignoreNum closest points: 30 points with ignoreNum
                            // 3 keep the 27 closest. An ignoreNum above the point count makes the
                            // array size negative, which throws and ends the run through the catch
                            // with status false.
                            double[] row = new double[allInfos.Count - ignoreNum];
                            double[] column = new double[allInfos.Count - ignoreNum];
                            for (int i = 0; i < allInfos.Count - ignoreNum; i++)
                            {
                                row[i] = (float)allInfos[i].row;
                                column[i] = (float)allInfos[i].col;
                            }

                            // One entry is added per ring, so refitCircles[ring] belongs to this ring.
                            // The refitted circle is only drawn; circleresult and the outputs still
                            // hold HALCON's circle.
                            refitCircles.Add(LeastSquaresFit(row, column));
                            //显示结果圆
                            if (displayCircle)
                            {
                                // In the configuration window the refitted circle is drawn
                                // directly; otherwise it is turned into a region and drawn through
                                // the main window's handle.
                                if (Runtool)
                                {
                                    //在图片显示控件中显示拟合圆
                                    HOperatorSet.SetColor(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, "green");
                                    HOperatorSet.DispCircle(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, refitCircles[ring].X, refitCircles[ring].Y, refitCircles[ring].R);
                                }
                                else
                                {

                                    //创建圆，这里通过XY创建圆
                                    HOperatorSet.GenCircle(out HObject refitCircle, refitCircles[ring].X, refitCircles[ring].Y, refitCircles[ring].R);
                                    HOperatorSet.SetColor(GetImageWindowControl().WindowHandle, "green");
                                    HOperatorSet.DispObj(refitCircle, GetImageWindowControl().WindowHandle);
                                }

                            }


                            //显示拟合特征
                            if (displayFeature)
                            {
                                HTuple Row2 = new HTuple();
                                HTuple Column2 = new HTuple();
                                for (int i = 0; i < allInfos.Count - ignoreNum; i++)
                                {
                                    // Kept points, drawn in amber.
                                    Row2[i] = allInfos[i].row;
                                    Column2[i] = allInfos[i].col;
                                }
                                HXLDCont xldCont1 = new HXLDCont();
                                HOperatorSet.GetPart(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1, out HTuple Column1, out HTuple Row21, out HTuple Column21);
                                xldCont1.GenCrossContourXld(Row2, Column2, (Row21 - Row1) / 90.0 + 1, 0);
                                if (Runtool)
                                    UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont1, "#ffb529");//显示拟合点
                                else
                                {
                                    if (!Operatoolrun)
                                        //显示拟合点
                                        GetImageWindowControl().hwc_imageWindow.DispObj(xldCont1, "#ffb529"); 
                                }
                                HTuple Row3 = new HTuple();
                                HTuple Column3 = new HTuple();
                                // The dropped points, from index 0.
                                for (int i = allInfos.Count - ignoreNum; i < allInfos.Count; i++)
                                {
                                    Row3[i - (allInfos.Count - ignoreNum)] = allInfos[i].row;
                                    Column3[i - (allInfos.Count - ignoreNum)] = allInfos[i].col;
                                }
                                // Dropped points are drawn red in the configuration window and
                                // orange in the main window.
                                xldCont1.GenCrossContourXld(Row3, Column3, (Row21 - Row1) / 90.0 + 1, 0);
                                if (Runtool)
                                    UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont1, "red");//显示忽略点
                                else
                                {
                                    if (Solution.starfrom)
                                        //显示忽略点
                                        GetImageWindowControl().hwc_imageWindow.DispObj(xldCont1, "orange");
                                }
                            }
                            model.ClearMetrologyModel();
                        }

                    }
                    //信息显示在UI界面
                    if (circleresult.Count != 0)
                    {
                        if (L_result == null)
                            L_result = new List<XYU>();
                        else
                        {
                            if (L_result.Count != 0)
                                L_result.Clear();
                            // Holds one XYU: the centre rounded to 3 decimals, with U set to 0.
                            XYU centerPoint = new XYU();
                            centerPoint.Point.X = Math.Round(circleresult[0], 3);
                            centerPoint.Point.Y = Math.Round(circleresult[1], 3);
                            centerPoint.U = 0;
                            L_result.Add(centerPoint);
                        }


                        UI_FindCircle.Instance.cNumeric1.Value = Math.Round(circleresult[0] * Radiunum, 5).ToString();
                        UI_FindCircle.Instance.cNumeric2.Value = Math.Round(circleresult[1] * Radiunum, 5).ToString();
                        UI_FindCircle.Instance.cNumeric3.Value = Math.Round(circleresult[2] * Radiunum, 5).ToString();

                        AddOutPutParam("圆心X", DataType.双精度浮点型.ToString(), Math.Round(circleresult[0], 5));
                        AddOutPutParam("圆心Y", DataType.双精度浮点型.ToString(), Math.Round(circleresult[1], 5));
                        AddOutPutParam("半径", DataType.双精度浮点型.ToString(), Math.Round(circleresult[2], 5));
                        AddOutPutParam("点位置", DataType.点位.ToString(), L_result[0]);
                        AddOutPutParam("点位置集合", DataType.点位.ToString(), L_result);


                // Stores this run's circle in the station's shared results; Diameter is twice the
                // radius, so a radius of 120 gives 240.
                commonResult.ProjectId = this.ModuleParam.ProjectID;
                commonResult.Tooltype = this.ModuleParam.tooltype;
                commonResult.Q_ROW =circleresult[0];
                commonResult.Q_COL =circleresult[1] ;
                commonResult.Radius = circleresult[2];
                commonResult.Diameter = circleresult[2] * 2;//输出通用,


                       ResultsList.Add(commonResult);
                       // Reassigning the entry makes it this list even if GetImage emptied a
                       // different list registered under the name.
                       unitCell.ResultsDic[ModuleParam.ModuleName] = ResultsList;
                    }
                    else
                    {
                        // No circle on the last ring: the run publishes status false and shows a
                        // failure message.
                        AddOutPutParam("模块运行状态", DataType.布尔类型.ToString(), false);

                        switch (Machine.language)
                        {
                            case Language.中文:
                                UI_Out.M_instance.Output("圆形识别失败", Color.Red);
                                break;
                            case Language.英语:
                                UI_Out.M_instance.Output("Find Circle Fail", Color.Red);
                                break;
                            case Language.日本人:
                                UI_Out.M_instance.Output("円形認識失敗", Color.Red);
                                break;
                            case Language.泰国:
                                UI_Out.M_instance.Output("การจดจำวงกลมล้มเหลว", Color.Red);
                                break;
                        }
                        RunStatic = false;
                        return false;
                    }
                    //验证采集到的数据
                    AddOutPutParam("模块运行状态", DataType.布尔类型.ToString(), true);
                    return true;
                }

                // Reached when Image is set but not initialized; the status output is true while
                // the method returns false.
                AddOutPutParam("模块运行状态", DataType.布尔类型.ToString(), true);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, such as a bad index or a negative array size, ends the run with
                // status false and is logged.
                AddOutPutParam("模块运行状态", DataType.布尔类型.ToString(), false);
                Log.SaveError(ex);
                RunStatic = false;
                return false;
            }
        }



        /// <summary>
        /// Interactive mask editing. The sender radio button's name chooses painting (radioButton2
        /// adds the brush to final_region) or erasing (radioButton3 removes it). While drawMode is
        /// true the method polls the mouse and redraws the image. It also reruns the metrology
        /// model on the image minus the current mask so the mask's effect is visible, draws the
        /// brush under the mouse and applies it on a left click. The finally block restores
        /// graphics flushing, redraws the mask and clears the model.
        /// </summary>
        internal void Work(object sender)
        {
            try
            {
                // A sender that is not a RadioButton throws here, and the error is logged.
                string buttonName = ((RadioButton)sender).Name;
                UI_FindCircle.Instance.hWindow_Final1.DrawModel = true;
                UI_FindCircle.Instance.hWindow_Final1.Focus();
                HTuple button = null;
                HTuple hv_mouseX = null;
                HTuple hv_mouseY = null;
                HRegion brushAtMouse = new HRegion();
                // Drawn as the background on every loop pass.
                HObject imageCopy = new HObject(Image);
                try
                {
                    // The brush must hold a region, since its area centre is the anchor that is
                    // moved under the mouse.
                    if (!brush_region.IsInitialized())
                    {
                        switch (Machine.language)
                        {
                            case Language.中文:
                                MessageBox.Show("请先设置笔刷");
                                break;
                            case Language.英语:
                                MessageBox.Show("Set brush first");
                                break;
                            case Language.日本人:
                                MessageBox.Show("先にブラシ設定");
                                break;
                            case Language.泰国:
                                MessageBox.Show("ตั้งค่าบรัชก่อน");
                                break;
                        }
                        return;
                    }
                    brush_region.AreaCenter(out HTuple brushRow, out HTuple brushCol);
                    UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);
                    UI_FindCircle.Instance.hWindow_Final1.DispObj(final_region);
                    newExpecCircleRow.Clear();
                    newExpectCircleCol.Clear();
                    newExpectCircleRadius.Clear();
                    // The ROI is moved by the template-to-current transform as in ExeModule, but
                    // only one ring is built.
                    if (Image != null)
                    {
                        HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out HTuple ho_HomMat2D);
                        HOperatorSet.AffineTransPixel(ho_HomMat2D, L_regions[0].getModelData()[0], L_regions[0].getModelData()[1], out HTuple row, out HTuple col);
                        newExpecCircleRow.Add(row);
                        newExpectCircleCol.Add(col);
                        newExpectCircleRadius.Add(L_regions[0].getModelData()[2].D);
                    }
                    else
                    {
                        newExpecCircleRow.Add(L_regions[0].getModelData()[0]);
                        newExpectCircleCol.Add(L_regions[0].getModelData()[1]);
                        newExpectCircleRadius.Add(L_regions[0].getModelData()[2]);
                    }
                    // One model for the whole session, applied again on every loop pass and
                    // cleared in finally.
                    HOperatorSet.CreateMetrologyModel(out metrologyHandle);
                    HOperatorSet.GetImageSize(Image, out HTuple width, out HTuple height);
                    HOperatorSet.SetMetrologyModelImageSize(metrologyHandle, width[0], height[0]);

                    //用指定卡尺的最终参数,在指定的模型句柄中添加测量对象
                    HOperatorSet.AddMetrologyObjectCircleMeasure(metrologyHandle, newExpecCircleRow[0], newExpectCircleCol[0], newExpectCircleRadius[0], ringRadiusLength, 5, 1, 30, new HTuple(), new HTuple(),out HTuple objectIndex);//绘制ROI框

                    //根据点击对话框中的参数对应，设置其参数值（卡尺极性）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "measure_transition", polarity);
                    //根据点击对话框中的参数对应，设置其参数值（卡尺数量）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "num_measures", cliperNum);
                    //设置卡尺参数（卡尺半径长度）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "measure_length1", ringRadiusLength);
                    //设置卡尺参数（卡尺宽度）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "measure_length2", caliperWidth);
                    //设置卡尺参数（卡尺阈值）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "measure_threshold", threshold);
                    //设置卡尺参数（卡尺取点位置）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "measure_select", edgeSelect);
                    //设置卡尺参数（卡尺忽略噪点）
                    HOperatorSet.SetMetrologyObjectParam(metrologyHandle, "all", "min_score", minScore);

                   UI_FindCircle.Instance.hWindow_Final1.ClearWindow();
					UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);//首先显示输入的图像
					// Lets the window process pending messages and repaint before the loop starts.
					Application.DoEvents();
             
                    try
                    {
                        UI_FindCircle.Instance.hWindow_Final1.DispObj(final_region, "yellow");//显示之前已经保存的Mask
                    }
                    catch
                    {
                    }

                    Application.DoEvents();

                    // Erasing needs an existing mask. An unknown button name shows an error and
                    // returns, and finally still runs.
                    switch (buttonName)
                                     {

                        case "radioButton2":
                                             UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.SetColor("blue");
                                             
                                             break;

                        case "radioButton3":
                                             HOperatorSet.SetColor(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, "red");
                                       
                                             if (final_region.IsInitialized() == false)
                                             {
                                                 MessageBox.Show("请先使用画出合适区域,在使用擦除功能");
                                                 return;
                                             }
                                             break;

                        default: MessageBox.Show("设置错误"); return;
                    }
                    button = 0;
                    //设置为循环进行
                    while (drawMode)
                    {
                        // Processes window messages on each pass, so the window stays responsive
                        // while the loop runs.
                        Application.DoEvents();
                        hv_mouseX = -1;
                        hv_mouseY = -1;
                        //根据鼠标进行提取ROI区域
                        try
                        {
                            // Returns the row in hv_mouseX, the column in hv_mouseY, and the
                            // pressed button. It throws while the mouse is outside the window, so
                            // the coordinates stay -1 and no brush is drawn on that pass.
                            HOperatorSet.GetMposition(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out hv_mouseX, out hv_mouseY, out button);
                        }
                        catch (HalconException)
                        {
                            try
                            {
                                button = 0;
                                UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);
                                UI_FindCircle.Instance.hWindow_Final1.DispObj(final_region, "yellow");
                            }
                            catch
                            {

                            }
                        }
                        // Drawing is held back until flush_graphic is turned on again after the
                        // brush is drawn, so the image, calipers and brush appear together. With
                        // the mouse outside the window, flushing stays off until a later pass or
                        // the finally block.
                        HOperatorSet.SetSystem("flush_graphic", "false");
                        UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(imageCopy);//将图像以及检测结果在UI界面上显示出来

                        if (final_region == null)
                        {
                            final_region = new HRegion();
                        }

                        // Live preview that measures the image minus the current mask and draws
                        // calipers, edge points and the fitted circle; a failure here only skips
                        // the preview.
                        if (final_region.IsInitialized())
                        {
                            try
                            {
                                HOperatorSet.GetImageSize(Image, out HTuple width2, out HTuple height2);
                                HObject rect;
                                HOperatorSet.GenRectangle1(out rect, 0, 0, height2, width2);
                                HOperatorSet.Difference(rect, final_region, out rect);
                           
                                HOperatorSet.ReduceDomain(Image, rect, out HObject imageReduced);
                                HOperatorSet.CropDomain(imageReduced, out HObject ho_ImageReduced);
                                HOperatorSet. ApplyMetrologyModel(ho_ImageReduced, metrologyHandle);
                                HOperatorSet.GetMetrologyObjectMeasures(out HObject caliperContours, metrologyHandle, "all", "all", out HTuple Row1, out HTuple Column1);
                                HOperatorSet.GetPart(UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple hv_Row11, out HTuple hv_Column11, out HTuple hv_Row21, out HTuple hv_Column21);
                                HOperatorSet.GenCrossContourXld(out HObject xldCont1, Row1, Column1, (hv_Row21 - hv_Row11) / 90.0 + 1, 0);
                                UI_FindCircle.Instance.hWindow_Final1.DispObj(caliperContours, "blue");//显示卡尺
                                UI_FindCircle.Instance.hWindow_Final1.DispObj(xldCont1, "orange");//显示拟合点
                                HOperatorSet.GetMetrologyObjectResultContour(out HObject ho_ClosedContour1, metrologyHandle, "all", "all", 1.5);
                                UI_FindCircle.Instance.hWindow_Final1.DispObj(ho_ClosedContour1, "green");  //显示拟合结果  
                            }
                            catch
                            {

                            }
                        }

                        if (hv_mouseX >= 0 && hv_mouseY >= 0)
                        {
                            //根据mask区域位置生成原图像区域
                            homMat2D.VectorAngleToRigid(brushRow, brushCol, 0, hv_mouseX, hv_mouseY, 0);
                            brushAtMouse = brush_region.AffineTransRegion(homMat2D, "nearest_neighbor");
                            UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.SetColor("yellow");
                            UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.SetLineStyle(new HTuple());
                            UI_FindCircle.Instance.hWindow_Final1.getHWindowControl().HalconWindow.DispObj(brushAtMouse);
                            HOperatorSet.SetSystem("flush_graphic", "true");
                            //当点击鼠标时
                            if ((int)button  == 1)
                            {
                                switch (buttonName)
                                {
                                    case "radioButton2":
                                        if (final_region.IsInitialized())
                                        {
                                            // The old region is disposed after the union to free
                                            // its HALCON memory.
                                            HRegion unionRegion = final_region.Union2(brushAtMouse);
                                            final_region.Dispose();
                                            final_region = unionRegion;
                                        }
                                        else
                                            final_region = new HRegion(brushAtMouse);

                                        break;

                                    case "radioButton3":
                                        // Removes the brush area from the mask; the old region is
                                        // then disposed.
                                        HRegion differenceRegion = final_region.Difference(brushAtMouse);
                                        final_region.Dispose();
                                        final_region = differenceRegion;

                                        break;

                                    default: MessageBox.Show("设置错误"); return;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Always turns graphics output back on (the last pass may have held it back
                    // with the mouse outside the window), redraws the image with the final mask
                    // and leaves draw mode, even after an error or an early return.
                    HOperatorSet.SetSystem("flush_graphic", "true");
                    UI_FindCircle.Instance.hWindow_Final1.HobjectToHimage(Image);
                    UI_FindCircle.Instance.hWindow_Final1.DispObj(final_region,"blue");
                    UI_FindCircle.Instance.hWindow_Final1.DrawModel = false;
                    HOperatorSet.ClearMetrologyModel(metrologyHandle);
                }
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
            }
        }




        /// <summary>
        /// Runs before the module is written. Each of brush_region and final_region that holds no
        /// initialized region is set to null, so only regions with data are serialized, and the
        /// field stays null in this object afterwards.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            if (brush_region != null)
            {
                if (!brush_region.IsInitialized())
                {
                    brush_region = null;
                }
            }
            if (final_region != null)
            {
                if (!final_region.IsInitialized())
                {
                    final_region = null;
                }
            }
        }
    }
}
