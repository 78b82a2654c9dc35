// Stand-in for the Cyrovex document SDK's data sources and option classes: written from
// their callers in this repository, holding only the members they use.
namespace Cyrovex;

public abstract class DataSource
{
    protected DataSource(string path) => Path = path;

    public string Path { get; }
}

public sealed class FileDataSource : DataSource
{
    public FileDataSource(string path) : base(path) { }
}

public sealed class DirectoryDataSource : DataSource
{
    public DirectoryDataSource(string path) : base(path) { }
}

public abstract class OperationOptions
{
    public List<DataSource> Inputs { get; } = new();
    public List<DataSource> Outputs { get; } = new();
    public bool CloseInputStreams { get; set; }
    public bool CloseOutputStreams { get; set; }

    public void AddInput(DataSource source) => Inputs.Add(source);
    public void AddOutput(DataSource source) => Outputs.Add(source);

    internal string OutputPath => Outputs.Count > 0 ? Outputs[0].Path : throw new ArgumentException("No output was added.");
}

public enum TextFormattingMode { Raw, Normal, Pure }

public sealed class ExtractTextOptions : OperationOptions
{
    public ExtractTextOptions(TextFormattingMode mode) => FormattingMode = mode;

    public TextFormattingMode FormattingMode { get; }
}

public sealed class SplitOptions : OperationOptions { }

public sealed class MergeOptions : OperationOptions { }

public sealed class TableOptions : OperationOptions
{
    internal int? PageBefore { get; private set; }
    internal List<Table> Tables { get; } = new();

    public void InsertPageBefore(int pageNumber) => PageBefore = pageNumber;

    public Table AddTable()
    {
        var table = new Table();
        Tables.Add(table);
        return table;
    }
}

public sealed class Table
{
    internal List<TableRow> Rows { get; } = new();

    public TableRow AddRow()
    {
        var row = new TableRow();
        Rows.Add(row);
        return row;
    }
}

public sealed class TableRow
{
    internal List<TableCell> Cells { get; } = new();

    public TableCell AddCell()
    {
        var cell = new TableCell();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableCell
{
    internal List<string> Paragraphs { get; } = new();

    public void AddParagraph(string text) => Paragraphs.Add(text);
}

public abstract class PdfToImageOptions : OperationOptions
{
    public int OutputResolution { get; set; }
    public List<int> PageList { get; set; }

    internal abstract string[] PdftoppmFormat { get; }
    internal abstract string Extension { get; }
}

public sealed class PdfToPngOptions : PdfToImageOptions
{
    internal override string[] PdftoppmFormat => ["-png"];
    internal override string Extension => "png";
}

public sealed class PdfToJpegOptions : PdfToImageOptions
{
    public int Quality { get; set; } = 75;

    internal override string[] PdftoppmFormat => ["-jpeg", "-jpegopt", $"quality={Quality}"];
    internal override string Extension => "jpg";
}

public sealed class PdfToTiffOptions : PdfToImageOptions
{
    internal override string[] PdftoppmFormat => ["-tiff"];
    internal override string Extension => "tif";
}

public sealed class HtmlToPdfOptions : OperationOptions { }

public sealed class PdfToHtmlOptions : OperationOptions
{
    public enum SaveDataType { Pdf, HtmlAndSvg }

    public PdfToHtmlOptions(SaveDataType saveDataType) => DataType = saveDataType;

    public SaveDataType DataType { get; }
}

public enum DocConversionMode { OcrFileWithFormatting, OcrFileOnly }

public sealed class PdfToDocOptions : OperationOptions
{
    public DocConversionMode? Mode { get; set; }
}

public sealed class PdfToXlsOptions : OperationOptions
{
    public enum ExcelFormat { XLSX }

    public ExcelFormat Format { get; set; } = ExcelFormat.XLSX;
}

public enum PdfAStandardVersion { PDF_A_1B, PDF_A_2B, PDF_A_3B }

public sealed class PdfToPdfAOptions : OperationOptions
{
    public PdfAStandardVersion PdfAVersion { get; set; } = PdfAStandardVersion.PDF_A_1B;
}
