using System.Text;

namespace Fenvavik.Tests;

/// <summary>
/// Writes a tiny CTC model as ONNX protobuf bytes, so CtcSpotter runs on the real ONNX Runtime
/// without a model that can't be had here. It strides eight feature frames like the real encoder
/// (80 ms a frame), and each frame's 80 mel bins, scaled up so the best one stands out as a real
/// model's would, become its log-probabilities over 80 tokens: the bin that stands highest is the
/// frame's token.
/// </summary>
internal static class OnnxModel
{
    public static void Write(string path) => File.WriteAllBytes(path, Cat(
        Int(1, 8), // IR version
        Msg(8, Int(2, 17)), // operator set 17 of the default domain
        Msg(7, Cat( // the graph
            Node("AveragePool", ["audio_signal"], "pooled", Ints("kernel_shape", 8), Ints("strides", 8)),
            Node("Transpose", ["pooled"], "frames", Ints("perm", 0, 2, 1)),
            Node("Constant", [], "scale", Msg(5, Cat(Str(1, "value_float"), Int(20, 1), Float(2, 1000f)))),
            Node("Mul", ["frames", "scale"], "logits"),
            Node("LogSoftmax", ["logits"], "logprobs", Msg(5, Cat(Str(1, "axis"), Int(20, 2), Int(3, 2)))),
            Str(2, "ctc"),
            Msg(11, Value("audio_signal", 1, 1, 80, "T")),
            Msg(11, Value("length", 7, 1)),
            Msg(12, Value("logprobs", 1, 1, "F", 80))))));

    private static byte[] Node(string op, string[] inputs, string output, params byte[][] attributes) =>
        Msg(1, Cat([.. inputs.Select(i => Str(1, i)), Str(2, output), Str(4, op), .. attributes]));

    private static byte[] Ints(string name, params long[] values) =>
        Msg(5, Cat([Str(1, name), Int(20, 7), .. values.Select(v => Int(8, v))]));

    /// <summary>A tensor's name, element type (1 float, 7 int64) and dimensions (a string names a free one).</summary>
    private static byte[] Value(string name, int type, params object[] dims) =>
        Cat(Str(1, name), Msg(2, Msg(1, Cat(Int(1, type),
            Msg(2, Cat([.. dims.Select(d => Msg(1, d is string free ? Str(2, free) : Int(1, (int)d)))]))))));

    private static byte[] Int(int field, long value) => Cat(Varint((ulong)field << 3), Varint((ulong)value));

    private static byte[] Float(int field, float value) =>
        Cat(Varint((ulong)field << 3 | 5), BitConverter.GetBytes(value));

    private static byte[] Str(int field, string text) => Msg(field, Encoding.UTF8.GetBytes(text));

    private static byte[] Msg(int field, byte[] body) =>
        Cat(Varint((ulong)field << 3 | 2), Varint((ulong)body.Length), body);

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7)
        {
            bytes.Add((byte)(value | 0x80));
        }
        bytes.Add((byte)value);
        return bytes.ToArray();
    }
}
