using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Fifa08Launcher;

// A small breathing circle, drifting colors, kind words, and a generated ocean.
// All of it runs on the same timer. Nothing is loaded from anywhere else.
public partial class RelaxWindow : Window
{
    // Breathing in three steps: in, hold, out.
    private static readonly (string Label, double Seconds, double From, double To)[] Steps =
    {
        ("Breathe in",  4, 0.6, 1.0),
        ("Hold",        4, 1.0, 1.0),
        ("Breathe out", 6, 1.0, 0.6),
    };

    private static readonly string[] Messages =
    {
        "You are doing okay. One breath at a time.",
        "Feelings come and go, like waves. This one will pass too.",
        "You matter, and you are not alone.",
        "It's okay to take a break. You deserve rest.",
        "You made a lot of cool things today. Be proud of yourself.",
        "Talking to someone you trust can make heavy things lighter.",
        "Slow breath in... and let it go.",
        "You are stronger than you feel right now.",
        "Tomorrow is a new match.",
    };

    /// <summary>
    /// 25 updates a second.
    /// </summary>
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// All motion is derived from elapsed time, so timer jitter never builds up.
    /// </summary>
    private readonly DateTime start = DateTime.Now;
    private DateTime? endAt;
    private SoundPlayer? ocean;

    public RelaxWindow()
    {
        InitializeComponent();
        TimerBox.SelectedIndex = 0;
        tick.Tick += (_, _) => Update();
        tick.Start();
        Closed += (_, _) => { tick.Stop(); ocean?.Stop(); };
    }

    private void Update()
    {
        var t = (DateTime.Now - start).TotalSeconds;
        var cycle = 0.0;
        foreach (var s in Steps) cycle += s.Seconds;
        // The position within the 14 s cycle. At t = 9 the code skips in and hold, then shows
        // "Breathe out" with 5 s left.
        var c = t % cycle;
        foreach (var step in Steps)
        {
            if (c < step.Seconds)
            {
                var f = c / step.Seconds;
                // Maps 0, 0.5 and 1 to themselves, with zero speed at both ends.
                f = 0.5 - 0.5 * Math.Cos(Math.PI * f);                   // ease in and out
                var scale = step.From + (step.To - step.From) * f;
                CircleScale.ScaleX = CircleScale.ScaleY = scale;
                Phase.Text = step.Label;
                // Ceiling shows 4, 3, 2, 1 and never 0.
                Count.Text = ((int)Math.Ceiling(step.Seconds - c)).ToString();
                break;
            }
            c -= step.Seconds;
        }

        // A new kind word every 20 s, faded over the first 2 s.
        var q = t % 20;
        Kind.Text = Messages[(int)(t / 20) % Messages.Length];
        // It also fades out over the last 2 s. At q = 1 the opacity is 0.425.
        Kind.Opacity = 0.85 * Math.Clamp(Math.Min(q / 2, (20 - q) / 2), 0, 1);

        // Two dark colors moving slowly around the hue wheel, a lap every two
        // minutes, a third of a turn apart.
        TopStop.Color = Drift(t / 120, 0.35, 0.3);
        BottomStop.Color = Drift(t / 120 + 0.33, 0.3, 0.28);

        if (endAt is { } end)
        {
            var left = end - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                // endAt is cleared, so this runs only once.
                endAt = null; ocean?.Stop(); OceanBox.IsChecked = false;
                TimeLeft.Text = "Time's up. Well done.";
            }
            else TimeLeft.Text = $"{(int)left.TotalMinutes}:{left.Seconds:00} left";
        }
    }

    /// <summary>
    /// A color on the hue wheel at the given saturation and value.
    /// </summary>
    private static Color Drift(double turn, double saturation, double value)
    {
        // Wraps negative turns into 0–1, then splits them into six sectors. For example, 1.25
        // gives sector 1 with f = 0.5.
        var hue = (turn % 1 + 1) % 1 * 6;
        var sector = (int)hue;
        var f = hue - sector;
        var p = value * (1 - saturation);
        var q = value * (1 - saturation * f);
        var v = value * (1 - saturation * (1 - f));
        var (r, g, b) = sector switch
        {
            0 => (value, v, p), 1 => (q, value, p), 2 => (p, value, v),
            3 => (p, q, value), 4 => (v, p, value), _ => (value, p, q),
        };
        return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    private void OnOcean(object sender, RoutedEventArgs e)
    {
        if (OceanBox.IsChecked == true)
        {
            // The sound is built once and reused.
            ocean ??= new SoundPlayer(new MemoryStream(OceanWav()));
            ocean.PlayLooping();
        }
        else ocean?.Stop();
    }

    private void OnTimer(object sender, SelectionChangedEventArgs e)
    {
        var min = int.Parse((TimerBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0");
        endAt = min > 0 ? DateTime.Now.AddMinutes(min) : null;
        if (min == 0 && TimeLeft is not null)
            TimeLeft.Text = "In 4 s, hold 4 s, out 6 s. Follow the circle.";
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // Twenty four seconds of waves, made here rather than shipped with the app. Brown
    // noise run through a very slow swell, with the loop point crossfaded so it repeats
    // smoothly. Seeded, so it comes out the same each time.
    private static byte[] OceanWav()
    {
        const int rate = 22050, seconds = 24;
        var rnd = new Random(7);
        // 24.5 s in all.
        var n = rate * seconds + rate / 2;                                      // and the half second that the tail takes over
        var data = new short[n];
        double v = 0;
        for (var i = 0; i < n; i++)
        {
            // The 0.998 decay keeps the integrated noise from drifting away.
            v = (v + (rnd.NextDouble() * 2 - 1) * 0.02) * 0.998;                // integrate white noise for the depth
            // The gain swings between 0.35 and 1.
            var swell = 0.35 + 0.65 * Math.Pow(0.5 - 0.5 * Math.Cos(2 * Math.PI * (i / (double)rate) / 8), 2); // one wave every eight seconds
            data[i] = (short)Math.Clamp(v * swell * 3.5 * short.MaxValue, short.MinValue, short.MaxValue);
        }
        var cross = rate / 2;                                                   // half a second of crossfade at the loop point
        for (var i = 0; i < cross; i++)
        {
            var m = i / (double)cross;
            // The last half second blends into the first half second. Playback starts at index
            // cross, so the end runs straight back into the start.
            data[n - cross + i] = (short)(data[n - cross + i] * (1 - m) + data[i] * m);
        }
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // 36 header bytes plus the data. For example, 24 s is 1,058,400 data bytes.
            w.Write((uint)(36 + (n - cross) * 2));
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // PCM, mono.
            w.Write((uint)16); w.Write((ushort)1); w.Write((ushort)1);
            // Byte rate of rate × 2, block align of 2, 16 bits.
            w.Write((uint)rate); w.Write((uint)(rate * 2)); w.Write((ushort)2); w.Write((ushort)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write((uint)((n - cross) * 2));
            foreach (var s in data.AsSpan(cross)) w.Write(s);                   // the tail has faded into the first half second, so play on from its end
        }
        return ms.ToArray();
    }
}
