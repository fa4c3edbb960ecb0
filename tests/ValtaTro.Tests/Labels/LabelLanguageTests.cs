/*
 * Checks the label command generators that turn a LabelDefinition in millimetres into printer
 * command text. Commands come from two helpers: one through a printer model, which returns its
 * errors, and one through a protocol from LanguagesFactory, which reports errors through an event
 * gathered into a list. The tests compare exact TSPL and CPCL output at 203 dpi, and check text
 * wrapping, warnings for unsupported elements, model lookup, state commands and paper sizes.
 */
using System.Text;
using Warehouse.Business.Labels;
using Warehouse.Hardware.Labels.Enums;
using Warehouse.Hardware.Labels.Interfaces;
using Warehouse.Hardware.Labels.Resources.Models;
using Warehouse.Hardware.Labels.Services;

namespace ValtaTro.Tests.Labels;

public class LabelLanguageTests
{
    /// <summary>
    /// A 50 × 30 mm label with text, an EAN-13 barcode, a flat line, a frame, a round 5 mm ellipse
    /// and a QR code, used by both exact-output tests.
    /// </summary>
    static LabelDefinition Sample() => new()
    {
        Width = 50, Height = 30,
        Elements =
        {
            new LabelElement { Type = "text", X = 2, Y = 2, Width = 46, Height = 8, Text = "Manzana roja", FontSize = 8 },
            new LabelElement { Type = "barcode", X = 2, Y = 12, Width = 40, Height = 8, Text = "8412345678905", Symbology = Symbology.EAN13, ShowText = true },
            new LabelElement { Type = "line", X = 2, Y = 22, Width = 46, Height = 0, StrokeWidth = 0.3 },
            new LabelElement { Type = "rect", X = 1, Y = 1, Width = 48, Height = 28, StrokeWidth = 0.3 },
            new LabelElement { Type = "ellipse", X = 40, Y = 20, Width = 5, Height = 5, StrokeWidth = 0.3 },
            new LabelElement { Type = "barcode", X = 30, Y = 2, Width = 10, Height = 10, Text = "HELLO", Symbology = Symbology.QR },
        }
    };

    static List<string> Commands(ELabelPrinters model, LabelDefinition label, out List<IError> errors)
    {
        // Each command comes back as bytes and is decoded with the model's own encoding.
        var bytes = model.GetLabelCommands(label, 2, 1, out var found);
        errors = found.ToList();
        return bytes.Select(b => model.Encoding.GetString(b)).ToList();
    }

    static List<string> Commands(ELanguageTypes language, LabelDefinition label, out List<IError> errors)
    {
        // The two 203s are the resolution; they show up in the CPCL header "! 0 203 203".
        var protocol = LanguagesFactory.CreateProtocol(language, Encoding.UTF8, 0, 203, 203);
        var found = new List<IError>();
        // The protocol reports errors through an event, so they are collected while the commands
        // are built.
        protocol.ErrorOccurred += found.Add;
        var commands = protocol.GetLabelCommands(label, 2, 1).Select(Encoding.UTF8.GetString).ToList();
        errors = found;
        return commands;
    }

    [Fact]
    public void Tspl_label_has_every_element()
    {
        var text = string.Concat(Commands(ELabelPrinters.XP_323B, Sample(), out var errors));

        Assert.Empty(errors);
        Assert.StartsWith("SIZE 50 mm,30 mm\r\nGAP 2 mm,0 mm\r\n", text);
        // At 203 dpi a millimetre is about 7.99 dots, so 2 mm becomes 15 and 12 mm 95, both
        // rounded down.
        Assert.Contains("TEXT 15,15,\"2\",0,1,1,\"Manzana roja\"\r\n", text);
        Assert.Contains("BARCODE 15,95,\"EAN13\",63,2,0,2,2,\"8412345678905\"\r\n", text);
        Assert.Contains("BAR 15,175,368,2\r\n", text);
        Assert.Contains("BOX 7,7,388,228,2\r\n", text);
        Assert.Contains("CIRCLE 319,159,", text);
        Assert.Contains("QRCODE 239,15,H,", text);
        Assert.EndsWith("PRINT 1,1\r\n", text);
    }

    [Fact]
    public void Cpcl_label_has_every_element()
    {
        var text = string.Concat(Commands(ELanguageTypes.CPCL, Sample(), out var errors));

        Assert.Empty(errors);
        Assert.StartsWith("! 0 203 203 239 1\r\n", text);     // 30 mm at 203 dpi
        Assert.Contains("BARCODE EAN13 1 1 63 15 95 8412345678905\r\n", text);
        Assert.Contains("LINE 15 175 383 175 2\r\n", text);
        Assert.Contains("BOX 7 7 390 230 2\r\n", text);
        Assert.Contains("CIRCLE 338 178 19 ", text);           // centre and radius of a 5 mm circle at (40,20) mm
        Assert.Contains("BARCODE QR 239 15 M 2 U 10\r\nMA,HELLO\r\nENDQR\r\n", text);
        Assert.EndsWith("FORM\r\nPRINT\r\n", text);
    }

    [Fact]
    public void Unsupported_elements_give_warnings_not_a_crash()
    {
        var label = new LabelDefinition
        {
            Width = 50, Height = 30,
            Elements =
            {
                new LabelElement { Type = "image", X = 1, Y = 1, Width = 10, Height = 10 },
                new LabelElement { Type = "barcode", Text = "123", Symbology = Symbology.ITF, Width = 20, Height = 8 },
                new LabelElement { Type = "ellipse", Width = 10, Height = 5 },
                new LabelElement { Type = "line", X = 0, Y = 0, Width = 10, Height = 10 },
                new LabelElement { Type = "star" },
            }
        };

        var commands = Commands(ELabelPrinters.XP_323B, label, out var errors);

        Assert.Equal(2, commands.Count);     // header and footer only
        // Each of the five elements gives one error, and none of them produces a command.
        Assert.Equal(5, errors.Count);
        Assert.Contains(errors, e => e.Type == EErrorTypes.UnsupportedBarcodeType && e.Description.Contains("ITF"));
    }

    [Fact]
    public void Text_wraps_into_its_box()
    {
        var label = new LabelDefinition
        {
            Width = 50, Height = 30,
            Elements = { new LabelElement { X = 2, Y = 2, Width = 20, Height = 20, FontSize = 8, Text = "Manzana roja de temporada extra grande" } }
        };

        var rows = Commands(ELabelPrinters.XP_323B, label, out _).Where(c => c.StartsWith("TEXT")).ToList();

        Assert.True(rows.Count > 1);
        // Splitting a TEXT command on quotes puts the printed text at index 3; joining the rows
        // with spaces gives back the whole text, so no word is lost.
        Assert.Equal("Manzana roja de temporada extra grande", string.Join(" ", rows.Select(r => r.Split('"')[3])));
        // The second comma-separated field is the row's y, which must rise and never repeat.
        var ys = rows.Select(r => int.Parse(r.Split(',')[1])).ToList();
        Assert.Equal(ys.OrderBy(y => y), ys);
        Assert.Equal(ys.Count, ys.Distinct().Count());
    }

    [Fact]
    public void Long_and_exactly_fitting_words_wrap_without_losing_text()
    {
        // 20 mm holds 11 letters of font "2" and 14.1 mm exactly 8.
        var label = new LabelDefinition
        {
            Width = 50, Height = 30,
            Elements =
            {
                new LabelElement { X = 2, Y = 2, Width = 20, Height = 20, FontSize = 8, Text = "Desengrasante en spray 500 ml" },
                new LabelElement { X = 2, Y = 2, Width = 14.1, Height = 20, FontSize = 8, Text = "Manzanas rojas" },
            }
        };

        var rows = Commands(ELabelPrinters.XP_323B, label, out _).Where(c => c.StartsWith("TEXT")).Select(r => r.Split('"')[3]);

        // "Desengrasante" has 13 letters, more than 11, so it is cut after 11, and "te en spray"
        // fills a row of exactly 11; "Manzanas" fits exactly in 8.
        Assert.Equal(["Desengrasan", "te en spray", "500 ml", "Manzanas", "rojas"], rows);
    }

    [Fact]
    public void Equal_papers_and_fonts_count_once()
    {
        var papers = new PaperFactory();
        // The two papers differ only in their first argument and still count as one.
        Assert.Single(new[] { papers.CreatePaperInstance("A", "Product label", 50, 30, 2), papers.CreatePaperInstance("B", "Product label", 50, 30, 2) }.Distinct());
        FontParametersModel Font() => new(new FontModel("2", 0), new FontModel("Cascadia Code", 8), 20, 16, 14);
        // Equal font parameters also hash alike, so the set keeps one.
        Assert.Single(new HashSet<FontParametersModel> { Font(), Font() });
    }

    [Fact]
    public void Model_specifications_shape_the_text_command()
    {
        var label = new LabelDefinition { Width = 50, Height = 30, Elements = { new LabelElement { X = 2, Y = 2, Width = 46, Height = 8, Text = "Hola", FontSize = 8 } } };

        // LP-3120 leaves the font name unquoted; P1 has no font sizes and takes the size in points of font "0".
        Assert.Contains(Commands(ELabelPrinters.LP_3120, label, out _), c => c.StartsWith("TEXT 15,15,2,0,1,1,\"Hola\""));
        var p1 = Commands(ELabelPrinters.P1, label, out _);
        Assert.Contains("CODEPAGE UTF-8", p1[0]);
        Assert.Contains(p1, c => c.StartsWith("TEXT 15,15,\"0\",0,8,8,\"Hola\""));
    }

    [Fact]
    public void Large_text_uses_a_scaled_printer_font()
    {
        var label = new LabelDefinition { Width = 100, Height = 50, Elements = { new LabelElement { X = 0, Y = 0, Width = 100, Height = 40, Text = "AB", FontSize = 16 } } };

        var text = Commands(ELabelPrinters.XP_323B, label, out _).Single(c => c.StartsWith("TEXT"));

        Assert.Equal("TEXT 0,0,\"2\",0,2,2,\"AB\"\r\n", text);  // font "2" (8 pt) twice as large
    }

    [Fact]
    public void Models_are_found_by_name()
    {
        // Models are found by their model name; an unknown name gives null.
        Assert.Same(ELabelPrinters.XP_323B, ELabelPrinters.TryParse("XP-323B"));
        Assert.Same(ELabelPrinters.GS_2408D, ELabelPrinters.TryParse(ELabelPrinters.GS_2408D.ModelName));
        Assert.Null(ELabelPrinters.TryParse("ZD420"));
        Assert.Equal(5, ELabelPrinters.GetValues().Count());
        Assert.All(ElabelPrinterManufacturers.GetValues(), m => Assert.NotEmpty(m.SupportedModels));
    }

    [Fact]
    public void Connection_and_state_commands()
    {
        Assert.Equal("~!T\r\nCLS\r\n", ELabelPrinters.XP_323B.GetConnectionStateCommand());
        Assert.Equal("~HS\r\n", ELabelPrinters.XP_323B.GetStatesCommand());
        Assert.Null(ELabelPrinters.LP_3120.GetStatesCommand());      // the model cannot report its state

        // State bit 1 means out of paper, bit 3 the latch is open, and no bits set means ready.
        Assert.Equal(EPrinterStates.OutOfPaper, ELabelPrinters.XP_323B.ReadPrinterState(1 << 1));
        Assert.Equal(EPrinterStates.LatchOpen, ELabelPrinters.XP_323B.ReadPrinterState(1 << 3));
        Assert.Equal(EPrinterStates.ReadyToPrint, ELabelPrinters.XP_323B.ReadPrinterState(0));
        // No protocol exists for ZPL, so CreateProtocol throws.
        Assert.Throws<NotSupportedException>(() => LanguagesFactory.CreateProtocol(ELanguageTypes.ZPL, Encoding.UTF8, 0, 203, 203));
    }

    [Fact]
    public void Paper_sizes()
    {
        var papers = new PaperFactory().GetPapers().ToList();

        Assert.Equal(20, papers.Count);
        // Among the 20 papers is the 50 × 30 mm paper with offset 2.
        Assert.Contains(papers, p => p.Width == 50 && p.Height == 30 && p.Offset == 2);
        Assert.All(papers, p => Assert.True(p.Width > 0 && p.Height > 0));
    }
}
