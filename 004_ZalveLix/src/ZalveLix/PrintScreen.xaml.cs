/*
 * Builds a print-only copy of the motor diagnostics view and sends it to a printer as soon as the
 * window loads. The constructor plots the ramp and kneel current samples as red and orange line
 * graphs with two labelled horizontal lines, clamps the viewport to the caller's ranges, and fills
 * the parameter list and visit notes. Loaded then calls PrintCurrentScreen, which asks for a
 * printer and fits the grid to the page: portrait pages scale it down to the printable area, other
 * pages fix the window size and shrink the grid to 90% in landscape. A small status window stays
 * up while the visual prints, and this window closes afterwards whether or not the dialog was
 * confirmed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Windows.Xps.Packaging;
using System.Printing;





namespace ZalveLix
{
	/// <summary>
	/// Interaction logic for PrintScreen.xaml
	/// </summary>
	public partial class PrintScreen : Window
	{

		public PrintScreen(ObservableDataSource<MotorData> rampData, ObservableDataSource<MotorData> kneelData, double rampLimit, double kneelLimit,
							Brush rampStroke, Brush kneelStroke, double rangeYMin, double rangeYMax, double rangeXMin, double rangeXMax,
							ObservableCollection<ParamData> parameterData, string visitNotes, string logFileName, string testArguments)
		{
			// Starts at the caller's X maximum and grows only when a series ends later than that.
			double newMaxRangeX = rangeXMax;
			this.InitializeComponent();
			txtVisitNotesPrint.KeyDown += new KeyEventHandler(txtVisitNotesPrint_KeyDown);

			#region "Entire data grid to one page attempt"

			lblLogFilePrint.Content = logFileName;
			Top = 0;
			Left = 0;

			// The lines sit at fixed Y values, 20 for kneel and 15 for ramp, and take the caller's
			// brushes.
			HorizontalLine kneelLimitLine = new HorizontalLine(20);
			kneelLimitLine.Stroke = kneelStroke;
			HorizontalLine rampLimitLine = new HorizontalLine(15);
			rampLimitLine.Stroke = rampStroke;

			//Create Labels
			TextBlock kneelTextBlock = new TextBlock();
			kneelTextBlock.Text = "Max Kneel Current";
			kneelTextBlock.FontWeight = FontWeights.Bold;

			TextBlock rampTextBlock = new TextBlock();
			rampTextBlock.Text = "Max Ramp Current";
			rampTextBlock.FontWeight = FontWeights.Bold;

			//Position labels in window
			Canvas.SetLeft(kneelTextBlock, 675);
			Canvas.SetTop(kneelTextBlock, 10);
			Canvas.SetLeft(rampTextBlock, 675);
			Canvas.SetTop(rampTextBlock, 87);

			//Calculate new range for X-axis
			if (rampData.Collection.Count > 0)
			{
				// Only the last sample of each series is checked, so it is taken as the latest
				// time. With rangeXMax 10, a last ramp time of 12.5 and a last kneel time of 11,
				// the X range ends at 12.5.
				if (rampData.Collection[rampData.Collection.Count - 1].TimeValue > newMaxRangeX)
					newMaxRangeX = rampData.Collection[rampData.Collection.Count - 1].TimeValue;
			}
			if (kneelData.Collection.Count > 0)
			{
				if (kneelData.Collection[kneelData.Collection.Count - 1].TimeValue > newMaxRangeX)
					newMaxRangeX = kneelData.Collection[kneelData.Collection.Count - 1].TimeValue;
			}

			//Create viewport and add to chart
			ViewportAxesRangeRestriction viewRest = new ViewportAxesRangeRestriction();
			viewRest.XRange = new DisplayRange(rangeXMin, newMaxRangeX);
			viewRest.YRange = new DisplayRange(rangeYMin, rangeYMax);
			// The restriction holds the viewport to these X and Y ranges.
			ChartMotorDataPrint1.Viewport.Restrictions.Add(viewRest);

			//Add kneelLimitLine, rampLimitLine, kneelTextBlock, rampTextBlock to chart
			ChartMotorDataPrint1.Children.Add(kneelLimitLine);
			ChartMotorDataPrint1.Children.Add(rampLimitLine);
			ChartMotorDataPrint1.MainCanvas.Children.Add(kneelTextBlock);
			ChartMotorDataPrint1.MainCanvas.Children.Add(rampTextBlock);
			ChartMotorDataPrint1.AddLineGraph(rampData, Colors.Red, 2, "Ramp Motor");
			ChartMotorDataPrint1.AddLineGraph(kneelData, Colors.Orange, 2, "Kneel Motor");
			// Set after both graphs are added, so the fit takes in the plotted data.
			ChartMotorDataPrint1.Viewport.AutoFitToView = true;

			lvDiagData.ItemsSource = parameterData;
			txtVisitNotesPrint.Text = visitNotes;
			// Printing waits for Loaded so the grid has been laid out and its ActualWidth and
			// ActualHeight are non-zero for the scale below.
			this.Loaded += PrintScreen_Loaded;

			#endregion

		}

		/// <summary>
		/// Marks every key as handled. Typed text arrives as text input, not through KeyDown, so
		/// IsReadOnly on the box is what keeps the printed notes read-only.
		/// </summary>
		private void txtVisitNotesPrint_KeyDown(object sender, KeyEventArgs e)
		{
			e.Handled = true;
		}

		private void PrintScreen_Loaded(object sender, RoutedEventArgs e)
		{
			PrintCurrentScreen();
			
		}

		private void PrintFixedDocument()
		{
			FixedDocument paginator = new FixedDocument();

			//Create new pagecontent and add gDiagData to pagecontent.
			PageContent page1 = new PageContent();
			FixedPage fp1 = new FixedPage();
			fp1.Children.Add(gDiagDataGridPrint);
			((System.Windows.Markup.IAddChild)page1).AddChild(fp1);
			//Add the page to the document	
			paginator.Pages.Add(page1);

			DocumentViewer dv = new DocumentViewer();
			dv.Document = paginator;
		}
		private void PrintCurrentScreen()
		{
			PrintDialog pd = new PrintDialog();


			// A cancelled or closed dialog skips printing, but the window still closes below.
			if (pd.ShowDialog() == true)
			{
				//Device info
				PrintCapabilities cap = pd.PrintQueue.GetPrintCapabilities(pd.PrintTicket);
				double scale;
				// A page narrower than it is tall counts as portrait.
				if (cap.PageImageableArea.ExtentWidth < cap.PageImageableArea.ExtentHeight)
				{
					// The smaller ratio fits both sides. With a 768 x 1056 area and a 900 x 1000
					// grid, the ratios are 0.853 and 1.056, so the scale is 0.853 and the grid is
					// shrunk; a grid that already fits is left at full size.
					scale = Math.Min(cap.PageImageableArea.ExtentWidth / gDiagDataGridPrint.ActualWidth,
										cap.PageImageableArea.ExtentHeight / gDiagDataGridPrint.ActualHeight);
					// A grid larger than the printable area is scaled down to fit it.
					if (scale < 1)
					{
						gDiagDataGridPrint.LayoutTransform = new ScaleTransform(scale, scale);
						// Forces a layout pass so the new transform takes effect before
						// PrintVisual measures the grid.
						gDiagDataGridPrint.UpdateLayout();
					}
				}
				else
				{
					// In landscape the window is pinned to 1100 x 850. The rotate and translate in
					// the group are identity, so the grid is only scaled to 90%, and the negative
					// margin shifts it up and left.
					Width = 1100;
					MaxWidth = 1100;
					MinWidth = 1100;
					Height = 850;
					MaxHeight = 850;
					MinHeight = 850;

					ScaleTransform scl = new ScaleTransform(.9, .9);
					TranslateTransform trns = new TranslateTransform(0, 0);
					RotateTransform rtat = new RotateTransform(0);

					TransformGroup tg = new TransformGroup();
					tg.Children.Add(rtat);
					tg.Children.Add(trns);
					tg.Children.Add(scl);


					gDiagDataGridPrint.LayoutTransform = tg;

					gDiagDataGridPrint.Margin = new Thickness(-120, -200, 10, 10);

					// The orientation goes on the dialog's ticket, the one PrintVisual uses.
					pd.PrintTicket.PageOrientation = PageOrientation.Landscape;
				}
				PrintTicket ticket = pd.PrintQueue.UserPrintTicket;
				// PrintVisual runs on this thread, so the status window stays open until printing
				// has been handed off.
				TestPrintScreen tps = new TestPrintScreen("Printing log file...");
				tps.Show();
				pd.PrintVisual(gDiagDataGridPrint, "VMIQ - Print");
				tps.Close();
			}
			this.Close();

		}


		private void ChartMotorDataPrint_MouseWheel(object sender, MouseWheelEventArgs e)
		{
		}
	}
}
