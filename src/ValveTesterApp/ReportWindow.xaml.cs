/*
 * Builds a printable WPF flow-document report of injector test results, then lets the user print
 * it, choose or remove a service logo, or close the window with Escape. The constructor scans
 * every injector's L/R and on/off test dates to build a date line and loads the logo from the
 * saved path. It then fills the Document with one header section per group of four injectors
 * through AddHeader, and AddInjector appends each injector's result table to the current section.
 * Header runs bind to this window as DataContext (DateString, ServiceLogo) and to the
 * application's Lang word table. Logo changes raise PropertyChanged and write the path back into
 * Options.
 */
namespace ValveTesterApp
{
  using System;
  using System.Windows.Threading;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Data;
  using System.Windows.Documents;
  using System.Windows.Shapes;
  using System.Windows.Media;
  using System.ComponentModel;
  using System.Windows.Media.Imaging;
  using System.Globalization;

  public partial class ReportWindow : Window, INotifyPropertyChanged
  {
    private SessionData Data;
    /// <summary>
    /// Supplies ServiceLogoPath, which is read once in the constructor and rewritten by the set and
    /// remove logo buttons.
    /// </summary>
    private ReportOptions Options;
    /// <summary>
    /// Has no change notification, so it is only assigned in the constructor, before DataContext is
    /// set. It stays null when no injector has a dated result.
    /// </summary>
    public string DateString { get; private set; }
    private readonly App App = (App)Application.Current;
    /// <summary>
    /// Words read through this field are copied into the document as fixed text when it is built,
    /// unlike the header runs that bind through Application.Current.
    /// </summary>
    private readonly Lang Lang = ((App)Application.Current).Lang;

    public ReportWindow(SessionData data, ReportOptions options)
    {
      InitializeComponent();
      // Start at the extremes so that the first real date replaces both bounds.
      var start = DateTime.MaxValue;
      var end = DateTime.MinValue;
      foreach (InjectorData injector in data.Injectors)
      {
        // Date is nullable, and a comparison with null is false, so undated results are skipped
        // and the cast only runs when a value exists.
        if (injector.LRTestResult.Date < start) { start = (DateTime)injector.LRTestResult.Date; }
        if (injector.LRTestResult.Date > end) { end = (DateTime)injector.LRTestResult.Date; }
        if (injector.OnOffTestResult.Date < start) { start = (DateTime)injector.OnOffTestResult.Date; }
        if (injector.OnOffTestResult.Date > end) { end = (DateTime)injector.OnOffTestResult.Date; }
      }

      // Start is still MaxValue when there are no injectors or no dated results, and DateString is
      // then left unset.
      if (start < DateTime.MaxValue)
      {
        // Compares calendar days only. Tests at 09:10 and 16:45 on one day give a single long
        // date, while tests on either side of midnight give "start ... end".
        if (start.Date == end.Date)
        {
          // The "D" format is the long date pattern of the culture whose name is held in
          // Lang.Words["Culture"].
          DateString = string.Format(new CultureInfo(Lang.Words["Culture"]), "{0:D}", start);
        }
        else
        {
          DateString = string.Format(new CultureInfo(Lang.Words["Culture"]), "{0:D} ... {1:D}", start, end);
        }
      }

      Options = options;
      Data = data;
      // Set before the sections are built so the DateString and ServiceLogo bindings in each
      // header resolve against this window.
      DataContext = this;
      // Any exception from building the URI or loading the image is swallowed, so the report still
      // opens with ServiceLogo null and the header image empty.
      try { ServiceLogo = new BitmapImage(new Uri(Options.ServiceLogoPath, UriKind.Absolute)); } catch { }
      Section section = null;
      // With zero injectors no section is created, so the document gains no generated content.
      for (int i = 0; i < data.Injectors.Count; i++)
      {
        // Every fourth injector starts a new section with its own header, so at most four
        // injectors share a page. For example, i = 0 gives page 1 and i = 4 gives page 2. The
        // section is always set at i = 0 before the first AddInjector call.
        if ((i % 4) == 0) { section = AddHeader(Document, data, 1 + (i / 4)); }
        AddInjector(section, data, i);
      }
    }

    /// <summary>
    /// Appends a new page-breaking section to the document and fills it with a three-column header,
    /// the injector number, an optional customer line and a spacer. The section is returned so that
    /// AddInjector can append up to four injector tables after the header.
    /// </summary>
    private Section AddHeader(FlowDocument document, SessionData data, int pagenumber)
    {
      // BreakPageBefore is set on every section, including the first, so each group of four
      // injectors starts on its own page.
      var section = new Section() { BreakPageBefore = true };
      document.Blocks.Add(section);
      var table = new Table() { BreakPageBefore = true, Margin = new Thickness(0) };
      section.Blocks.Add(table);
      // The two fixed 160-unit side columns keep the title column centred, while the Auto middle
      // column takes the remaining width.
      table.Columns.Add(new TableColumn() { Width = new GridLength(160) });
      table.Columns.Add(new TableColumn() { Width = GridLength.Auto });
      table.Columns.Add(new TableColumn() { Width = new GridLength(160) });
      var rowg = new TableRowGroup();
      table.RowGroups.Add(rowg);
      var row = new TableRow();
      rowg.Rows.Add(row);

      {
        var cell = new TableCell();
        row.Cells.Add(cell);
        var paragraph = new Paragraph() { TextAlignment = TextAlignment.Center, FontSize = 18, FontWeight = FontWeights.Bold };
        cell.Blocks.Add(paragraph);
        // A Path added to Inlines is wrapped as an inline UI element. If the resource is not a
        // Geometry, the as cast yields null and the path draws nothing.
        paragraph.Inlines.Add(new Path() { Stretch = Stretch.Uniform, Data = App.Resources["OpenSystem"] as Geometry, StrokeLineJoin = PenLineJoin.Bevel, Stroke = Brushes.Black, StrokeThickness = 1 });
        paragraph.Inlines.Add(new LineBreak());
        var run = new Run();
        paragraph.Inlines.Add(run);
        // Source is the application rather than the DataContext, so the indexer path
        // Words[ValveTester] is looked up on the app's Lang.
        run.SetBinding(Run.TextProperty, new Binding("Lang.Words[ValveTester]") { Mode = BindingMode.OneWay, Source = Application.Current });
      }

      {
        var cell = new TableCell();
        row.Cells.Add(cell);
        var paragraph = new Paragraph() { TextAlignment = TextAlignment.Center };
        cell.Blocks.Add(paragraph);
        var run = new Run() { FontSize = 24, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Times New Roman") };
        paragraph.Inlines.Add(run);
        run.SetBinding(Run.TextProperty, new Binding("Lang.Words[REPORT]") { Mode = BindingMode.OneWay, Source = Application.Current });
        paragraph.Inlines.Add(new LineBreak());
        var run2 = new Run();
        paragraph.Inlines.Add(run2);
        run2.SetBinding(Run.TextProperty, new Binding("Lang.Words[InjectorTest]") { Mode = BindingMode.OneWay, Source = Application.Current });
        paragraph.Inlines.Add(new LineBreak());
        var run3 = new Run();
        paragraph.Inlines.Add(run3);
        // Has no Source, so it resolves through DataContext against this window's DateString.
        run3.SetBinding(Run.TextProperty, new Binding("DateString") { Mode = BindingMode.OneWay });
      }

      {
        var cell = new TableCell();
        row.Cells.Add(cell);
        var paragraph = new Paragraph() { TextAlignment = TextAlignment.Right };
        cell.Blocks.Add(paragraph);
        // A "page of" line appears only when there is more than one page. The total is 1 + (Count
        // - 1) / 4, so 9 injectors give 1 + 8 / 4 = 3 pages and 8 give 1 + 7 / 4 = 2. The pageof
        // word is used as the format string, with the page number in {0} and the total in {1}.
        if (data.Injectors.Count > 4)
        {
          paragraph.Inlines.Add(new Run(string.Format(new CultureInfo(Lang.Words["Culture"]), Lang.Words["pageof"], pagenumber, (1 + ((data.Injectors.Count - 1) / 4)))));
          paragraph.Inlines.Add(new LineBreak());
        }
        var image = new Image() { Stretch = Stretch.Uniform };
        // Every page header binds to the same ServiceLogo property, so one PropertyChanged updates
        // the logo on all pages.
        image.SetBinding(Image.SourceProperty, new Binding("ServiceLogo"));
        paragraph.Inlines.Add(image);
      }

      {
        var paragraph = new Paragraph() { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        section.Blocks.Add(paragraph);
        paragraph.Inlines.Add(new Run($"{Lang.Words["InjectorNumber"]}: "));
        paragraph.Inlines.Add(new Run(data.InjectorNumber) { FontSize = 14, FontWeight = FontWeights.Bold });
      }

      // The customer line, with a thin rule above it, is added only when the info is not blank.
      if (!string.IsNullOrWhiteSpace(data?.CustomerInfo))
      {
        section.Blocks.Add(new Paragraph(new Run($"{Lang.Words["Customer"]}: {data.CustomerInfo}"))
        {
          Margin = new Thickness(0, 0, 0, 0),
          BorderThickness = new Thickness(0, 0.5, 0, 0),
          BorderBrush = Brushes.Black
        });
      }
      // An empty paragraph that only adds vertical space before the first injector.
      section.Blocks.Add(new Paragraph() { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 8) });
      return section;
    }

    /// <summary>
    /// Adds a bold title with the injector's position and info, followed by a five-column table:
    /// status icon, symbol, label, value and unit. The rows are a spacer, then L, R, ON current,
    /// OFF current and Gap.
    /// </summary>
    private void AddInjector(Section section, SessionData data, int index)
    {
      section.Blocks.Add(new Paragraph(new Run($"{Lang.Words["Injector"]} {data.Injectors[index].Position}: {data.Injectors[index].Info}"))
      {
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 4)
      });
      var table = new Table() { Margin = new Thickness(0, 0, 0, 32), CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0.5, 0, 0) };
      section.Blocks.Add(table);
      table.Columns.Add(new TableColumn() { Width = new GridLength(16) });
      table.Columns.Add(new TableColumn() { Width = new GridLength(20) });
      table.Columns.Add(new TableColumn() { Width = new GridLength(160) });
      table.Columns.Add(new TableColumn() { Width = new GridLength(48) });
      table.Columns.Add(new TableColumn() { Width = new GridLength(32) });
      var rowg = new TableRowGroup();
      table.RowGroups.Add(rowg);

      {
        var row = new TableRow();
        rowg.Rows.Add(row);
        // The tiny font size makes this empty row, which spans all five columns, a thin gap under
        // the table's top border.
        row.Cells.Add(new TableCell() { ColumnSpan = 5, FontSize = 4 });
      }

      {
        var row = new TableRow();
        rowg.Rows.Add(row);
        var p = new Paragraph();
        // Success is a nullable bool. True shows the Success icon, false shows Failure and null
        // leaves the cell empty. The L and R rows share LRTestResult.Success, so both rows show
        // the same mark.
        if (data.Injectors[index].LRTestResult.Success == true) { p.Inlines.Add(new Path() { Data = App.Resources["Success"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        if (data.Injectors[index].LRTestResult.Success == false) { p.Inlines.Add(new Path() { Data = App.Resources["Failure"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run("L") { FontWeight = FontWeights.Bold }) { TextAlignment = TextAlignment.Center }) { Padding = new Thickness(4, 0, 4, 0), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5, 0, 0.5, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(Lang.Words["Actuator inductance"] + ":")) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        // The formatter yields separate Value and Unit strings, which go into the right-aligned
        // value column and the unit column.
        var L = new LFormatted(data.Injectors[index].LRTestResult.L);
        row.Cells.Add(new TableCell(new Paragraph(new Run(L.Value)) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(L.Unit))) { Padding = new Thickness(2, 0, 2, 0) });
      }

      {
        var row = new TableRow();
        rowg.Rows.Add(row);
        var p = new Paragraph();
        if (data.Injectors[index].LRTestResult.Success == true) { p.Inlines.Add(new Path() { Data = App.Resources["Success"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        if (data.Injectors[index].LRTestResult.Success == false) { p.Inlines.Add(new Path() { Data = App.Resources["Failure"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run("R") { FontWeight = FontWeights.Bold }) { TextAlignment = TextAlignment.Center }) { Padding = new Thickness(4, 0, 4, 0), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5, 0, 0.5, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(Lang.Words["Actuator resistance"] + ":")) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        var R = new RFormatted(data.Injectors[index].LRTestResult.R);
        row.Cells.Add(new TableCell(new Paragraph(new Run(R.Value)) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(R.Unit))) { Padding = new Thickness(2, 0, 2, 0) });
      }

      {
        var row = new TableRow();
        rowg.Rows.Add(row);
        var p = new Paragraph();
        // The ON, OFF and Gap rows all take their mark from OnOffTestResult.Success, so one result
        // marks all three rows.
        if (data.Injectors[index].OnOffTestResult.Success == true) { p.Inlines.Add(new Path() { Data = App.Resources["Success"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        if (data.Injectors[index].OnOffTestResult.Success == false) { p.Inlines.Add(new Path() { Data = App.Resources["Failure"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(2, 0, 2, 0) });
        p = new Paragraph() { TextAlignment = TextAlignment.Center };
        p.Inlines.Add(new Path() { Data = App.Resources["ON"] as Geometry, Stretch = Stretch.Uniform, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 });
        // The extra top padding of 2 on the symbol cells applies only to the icon rows, not to the
        // L and R letter rows.
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(4, 2, 4, 0), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5, 0, 0.5, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(Lang.Words["ON current"] + ":")) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        var I = new CurrentFormatted(data.Injectors[index].OnOffTestResult.OnCurrent);
        row.Cells.Add(new TableCell(new Paragraph(new Run(I.Value)) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(I.Unit))) { Padding = new Thickness(2, 0, 2, 0) });
      }

      {
        var row = new TableRow();
        rowg.Rows.Add(row);
        var p = new Paragraph();
        if (data.Injectors[index].OnOffTestResult.Success == true) { p.Inlines.Add(new Path() { Data = App.Resources["Success"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        if (data.Injectors[index].OnOffTestResult.Success == false) { p.Inlines.Add(new Path() { Data = App.Resources["Failure"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(2, 0, 2, 0) });
        p = new Paragraph() { TextAlignment = TextAlignment.Center };
        p.Inlines.Add(new Path() { Data = App.Resources["OFF"] as Geometry, Stretch = Stretch.Uniform, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 });
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(4, 2, 4, 0), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5, 0, 0.5, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(Lang.Words["OFF current"] + ":")) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        var I = new CurrentFormatted(data.Injectors[index].OnOffTestResult.OffCurrent);
        row.Cells.Add(new TableCell(new Paragraph(new Run(I.Value)) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(I.Unit))) { Padding = new Thickness(2, 0, 2, 0) });
      }

      {
        var row = new TableRow();
        rowg.Rows.Add(row);
        var p = new Paragraph();
        if (data.Injectors[index].OnOffTestResult.Success == true) { p.Inlines.Add(new Path() { Data = App.Resources["Success"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        if (data.Injectors[index].OnOffTestResult.Success == false) { p.Inlines.Add(new Path() { Data = App.Resources["Failure"] as Geometry, Stretch = Stretch.Uniform, Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 1.5, Height = 10 }); }
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(2, 0, 2, 0) });
        p = new Paragraph() { TextAlignment = TextAlignment.Center };
        // Unlike the ON and OFF icons, the Gap icon is filled and is 12 units tall instead of 10.
        p.Inlines.Add(new Path() { Data = App.Resources["Gap"] as Geometry, Stretch = Stretch.Uniform, Stroke = Brushes.Black, StrokeThickness = 1.5, Fill = Brushes.Black, Height = 12 });
        row.Cells.Add(new TableCell(p) { Padding = new Thickness(4, 2, 4, 0), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5, 0, 0.5, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(Lang.Words["Gap"] + ":")) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        var G = new GapFormatted(data.Injectors[index].OnOffTestResult.Gap);
        row.Cells.Add(new TableCell(new Paragraph(new Run(G.Value)) { TextAlignment = TextAlignment.Right }) { Padding = new Thickness(2, 0, 2, 0) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(G.Unit))) { Padding = new Thickness(2, 0, 2, 0) });
      }
    }

    /// <summary>
    /// Only a confirmed dialog changes the document. The page size is set to the printer's
    /// printable area, and ColumnWidth is set to the full width so the flow document lays out as a
    /// single column rather than splitting each page into several columns. These sizes stay on the
    /// Document after printing.
    /// </summary>
    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
      var dialog = new PrintDialog();
      if (dialog.ShowDialog() == true)
      {
        Document.PageWidth = dialog.PrintableAreaWidth;
        Document.PageHeight = dialog.PrintableAreaHeight;
        Document.ColumnWidth = dialog.PrintableAreaWidth;
        try
        {
          dialog.PrintDocument(((IDocumentPaginatorSource)Document).DocumentPaginator, "Valve Tester report");
          // Setting DialogResult closes the window and reports success when the window was opened
          // with ShowDialog.
          DialogResult = true;
        }
        catch 
        {
          // Any exception from printing is reported with a localized message, and the window stays
          // open.
          ErrorWindow.Show(this, Lang.Words["PrintError"]);
        }
      }
    }

    private BitmapImage _serviceLogo = null;

    /// <summary>
    /// The setter is private, so only the constructor and the logo buttons change the image. Each
    /// change raises PropertyChanged so that every header's image binding refreshes.
    /// </summary>
    public BitmapImage ServiceLogo
    {
      get 
      { 
        return _serviceLogo; 
      }
      private set 
      { 
        _serviceLogo = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ServiceLogo"));
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Filters the picker to common image types, with a fallback that shows all files.
    /// </summary>
    private void SetServiceLogoButton_Click(object sender, RoutedEventArgs e)
    {
      var dialog = new Microsoft.Win32.OpenFileDialog()
      {
        Filter = Lang.Words["ImageFiles"] + "|*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.tif;*.tiff" + "|" + Lang.Words["AllFiles"] + " (*.*)|*.*"
      };
      if (dialog.ShowDialog() == true)
      {
        try
        {
          // The image is loaded before the path is stored, so a file that fails to load leaves
          // both the previous logo and Options.ServiceLogoPath unchanged.
          ServiceLogo = new BitmapImage(new Uri(dialog.FileName, UriKind.Absolute));
          Options.ServiceLogoPath = dialog.FileName;
        }
        catch
        {
          ErrorWindow.Show(this, string.Format(Lang.Words["CantReadFile"], dialog.FileName));
        }
      }
    }

    /// <summary>
    /// Clears the saved path and the image together. Through the notification, every page header's
    /// logo goes blank at once.
    /// </summary>
    private void RemoveServiceLogoButton_Click(object sender, RoutedEventArgs e)
    {
      Options.ServiceLogoPath = null;
      ServiceLogo = null;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      // Only a bare Escape closes the window, so Escape pressed with any modifier is ignored.
      // Closing this way sets no DialogResult.
      if (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
      {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
          Close();
        }
      }
    }
  }

}
