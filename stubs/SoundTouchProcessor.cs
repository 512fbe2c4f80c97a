namespace SoundTouch;

public class SoundTouchProcessor
{
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public double Rate { get; set; } = 1.0;
    public double Tempo { get; set; } = 1.0;
    public void PutSamples(float[] samples, int numFrames) { }
    public int ReceiveSamples(float[] output, int maxFrames) => 0;
    public void Flush() { }
}
