using Fenvavik.Spotter;

namespace Fenvavik.Tests;

public class CtcSpotterTests
{
    /// <summary>
    /// A model folder the spotter loads: the tiny model, and a tokens.txt of blank + 1 lines with the
    /// blank last. The features are standardised per mel bin over the clip, so while a tone at a bin's
    /// centre plays, that bin stands highest: bins 40 (1722 Hz) and 60 (3711 Hz) spell the two words.
    /// Every other id is unknown, as silence and the frames where a tone starts or stops go to odd bins.
    /// </summary>
    private static string ModelDir(TempData data, int blank = 79)
    {
        var dir = Directory.CreateDirectory(Path.Combine(data.Root, "ctc")).FullName;
        OnnxModel.Write(Path.Combine(dir, "model.int8.onnx"));
        File.WriteAllLines(Path.Combine(dir, "tokens.txt"), Enumerable.Range(0, blank + 1).Select(id =>
            (id == blank ? "<blk>" : id == 40 ? "▁hello" : id == 60 ? "▁fenvavik" : "<unk>") + " " + id));
        return dir;
    }

    /// <summary>16 kHz tones in turn, each from its own start; 0 Hz is silence.</summary>
    private static float[] Tones(params (double Hz, double Seconds)[] parts) =>
        parts.SelectMany(p => Enumerable.Range(0, (int)(p.Seconds * 16000))
            .Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * p.Hz * i / 16000)))).ToArray();

    /// <summary>"hello" from 0.3 s to 0.6 s, "fenvavik" from 0.6 s to 0.9 s.</summary>
    private static float[] HelloFenvavik() => Tones((0, 0.3), (1722, 0.3), (3711, 0.3), (0, 0.3));

    [Fact]
    public void RunReadsTheClipAndFindsAHeldTerm()
    {
        using var data = new TempData();
        using var spotter = CtcSpotter.Load(ModelDir(data), 1);

        var outcome = spotter.Run(HelloFenvavik(), ["Fenvavik", "zebra"]);

        Assert.Equal("hello fenvavik", outcome.GreedyText);
        // "zebra" can't be spelled with this vocabulary, so the one hit is the held term's.
        var hit = Assert.Single(outcome.Hits);
        Assert.Equal(("Fenvavik", "▁fenvavik", 1), (hit.Term, hit.Pieces, hit.TokenCount));
        // Within its tone; the 80 ms frame that straddles the tone's end is blank and may join it.
        Assert.InRange(hit.Start, 0.6, 0.9);
        Assert.InRange(hit.End, 0.6, 0.98);
    }

    [Fact]
    public void RunSkipsClipsUnderATenthOfASecondAndEmptyTermLists()
    {
        using var data = new TempData();
        using var spotter = CtcSpotter.Load(ModelDir(data), 1);

        // A run scales a quiet clip up in place, so an untouched clip shows that nothing ran.
        var quiet = Tones((1722, 0.1)).Select(s => s / 50).ToArray();
        var tooShort = quiet[..1599];
        Assert.Empty(spotter.Run(tooShort, ["hello"]).Hits);
        Assert.Equal(quiet[..1599], tooShort);
        spotter.Run(quiet, ["hello"]);
        Assert.NotEqual(quiet[..1599], tooShort);

        var noTerms = spotter.Run(HelloFenvavik(), []);
        Assert.Equal("", noTerms.GreedyText);
        Assert.Empty(noTerms.Hits);
    }

    [Fact]
    public void RunRejectsAModelWhoseVocabularyIsNotTheTokens()
    {
        using var data = new TempData();
        using var spotter = CtcSpotter.Load(ModelDir(data, blank: 78), 1);

        Assert.Throws<InvalidOperationException>(() => spotter.Run(HelloFenvavik(), ["hello"]));
    }

    [Fact]
    public void FindModelDirWantsBothFilesOfTheExportBesideTheParakeetFolder()
    {
        using var data = new TempData();
        var parakeet = Directory.CreateDirectory(Path.Combine(data.Root, "models", "parakeet-tdt-0.6b-v2-int8")).FullName;
        var ctc = Directory.CreateDirectory(Path.Combine(data.Root, "models", "sherpa-onnx-nemo-parakeet_tdt_ctc_110m-en-36000-int8")).FullName;

        File.WriteAllText(Path.Combine(ctc, "model.int8.onnx"), "");
        Assert.Null(CtcSpotter.FindModelDir(parakeet));
        File.WriteAllText(Path.Combine(ctc, "tokens.txt"), "");
        Assert.Equal(ctc, CtcSpotter.FindModelDir(parakeet));
        Assert.Equal(ctc, CtcSpotter.FindModelDir(parakeet + Path.DirectorySeparatorChar));
    }
}
