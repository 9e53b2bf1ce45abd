/*
 * Holds the preset tables and the size model behind the goal net window: seven net measurements
 * with their limits, whole-net size presets, flat colours, and softness presets that combine
 * passes, tightness and bounce. NetSize clamps each measurement and raises PropertyChanged on
 * every real change, and the other partial file reacts by refilling the text boxes and re-matching
 * the size preset box. The choosingStyle flag stops preset selection and preset matching from
 * re-entering each other, because each one sets the other's inputs. Softness presets are looked up
 * by combo index, and one extra index past the table stands for a custom value typed in by hand.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Fifa08Launcher;

public partial class GoalNetWindow : Window
{
    /// <summary>
    /// Set while a size preset is being applied or matched. OnStyleChosen and ShowStyle both return
    /// at once while it is set, which stops the SelectionChanged and PropertyChanged events they
    /// cause from looping back into each other.
    /// </summary>
    private bool choosingStyle;
    /// <summary>
    /// The window's only size model. The field list in the other partial file reads and writes it
    /// through lambdas, and its PropertyChanged event drives the box refresh.
    /// </summary>
    private readonly NetSize net = new();

    /// <summary>
    /// Copies the chosen preset's sizes into the model in field-list order, so Sizes[i] must be the
    /// value for fields[i]: width, height, depth, roof, pole height, pole distance, back lift. An
    /// index at or past Styles.Length, such as the trailing Custom entry, is ignored, and so is -1
    /// for no selection. Each Apply raises PropertyChanged, which refills the boxes. The ShowStyle
    /// call it also triggers returns early because the flag is set, so the box keeps the chosen
    /// preset instead of flipping to Custom midway.
    /// </summary>
    private void OnStyleChosen(object sender, SelectionChangedEventArgs e)
    {
        int chosen = StyleBox.SelectedIndex;
        if (choosingStyle || chosen < 0 || chosen >= Styles.Length)
        {
            return;
        }
        choosingStyle = true;
        int[] values = Styles[chosen].Sizes;
        // Index 2 of Sizes is the depth, matching the third entry of the field list.
        net.Depth = values[2];
        for (int i = 0; i < fields.Count; i++)
        {
            fields[i].Apply(values[i]);
        }
        choosingStyle = false;
        // Only the model changes here; nothing is stored until Save.
        StatusText.Text = Styles[chosen].Name + " set. Click Save to keep it.";
    }

    /// <summary>
    /// Selects the first preset whose sizes all equal the model's current ones, or the Custom entry
    /// at index Styles.Length when none matches. For example, width 1100 with every other size at
    /// its original matches no row, so Custom is shown. Returns early before the item list is
    /// filled and while a preset is being applied.
    /// </summary>
    private void ShowStyle()
    {
        if (choosingStyle || StyleBox.Items.Count == 0)
        {
            return;
        }
        choosingStyle = true;
        int found = Array.FindIndex(Styles, s =>
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].Current() != s.Sizes[i])
                {
                    return false;
                }
            }
            return true;
        });
        // Setting SelectedIndex fires OnStyleChosen, which returns because the flag is still set,
        // so matching never re-applies a preset.
        StyleBox.SelectedIndex = found >= 0 ? found : Styles.Length;
        choosingStyle = false;
    }

    /// <summary>
    /// Draws one softness preset uniformly from the rows outside the Basic group. It skips the
    /// Random row itself, so the result always carries real passes, tightness and bounce values.
    /// </summary>
    internal static (double Passes, double Tightness, int Bounce) RandomStyle()
    {
        var choices = Array.FindAll(Softness, s => s.Group != "Basic" && s.Bounce != RandomBounce);
        var pick = choices[Random.Shared.Next(choices.Length)];
        return (pick.Passes, pick.Tightness, pick.Bounce);
    }

    /// <summary>
    /// Original is the default size in cm and the value Restore writes back. Min and Max form an
    /// inclusive range, used both for clamping in NetSize and for rejecting typed values.
    /// </summary>
    public sealed record Limit(string Name, int Original, int Min, int Max);

    /// <summary>
    /// These limits also serve as the per-field ranges in the field list and as the starting values
    /// of NetSize's backing fields.
    /// </summary>
    public static readonly Limit WidthLimit = new("Width", 744, 300, 1500);
    public static readonly Limit HeightLimit = new("Height", 250, 150, 400);
    public static readonly Limit DepthLimit = new("Depth", 229, 50, 800);
    public static readonly Limit RoofLimit = new("Roof", 198, 30, 800);
    public static readonly Limit PoleHeightLimit = new("Pole height", 91, 10, 300);
    public static readonly Limit PoleBackLimit = new("Pole distance", 61, 10, 300);
    /// <summary>
    /// Back lift is the only measurement that may be negative. Because 0 is its original, the
    /// constructor does not route it through Saved.
    /// </summary>
    public static readonly Limit LiftLimit = new("Back lift", 0, -180, 250);

    /// <summary>
    /// Size presets, each array in the same seven-field order as the field list. The first row
    /// equals every limit's Original, so restoring the defaults ends with this row selected in the
    /// preset box.
    /// </summary>
    private static readonly (string Name, int[] Sizes)[] Styles =
    {
        ("Original", new[] {744, 250, 229, 198, 91, 61, 0}),
        ("Box net (stadium)", new[] {744, 250, 230, 220, 220, 160, -45}),
        ("Deep net", new[] {744, 250, 320, 290, 91, 61, 0}),
        ("Sloping back (classic)", new[] {744, 250, 229, 60, 91, 61, 0}),
        ("Small training goal", new[] {744, 250, 120, 100, 60, 40, 0}),
        ("Giant goal", new[] {1100, 360, 300, 270, 120, 80, 0}),
    };

    // Red, blue, gold, green, pink, black: the same one in every stadium.
    private static readonly (string Name, byte R, byte G, byte B)[] NetColors =
    {
        ("Red net", 230, 40, 40),
        ("Blue net", 50, 110, 255),
        ("Gold net", 255, 200, 50),
        ("Green net", 40, 200, 80),
        ("Pink net", 255, 110, 190),
        ("Black net", 55, 55, 60),
    };

    /// <summary>
    /// Bounce value that marks the Random softness row; RandomStyle excludes any row that carries
    /// it.
    /// </summary>
    internal const int RandomBounce = -1;

    /// <summary>
    /// Passes bounds for a custom softness. SelectedPasses returns 0 for anything outside 1 to 20,
    /// and OriginalPasses, 3, is the value that counts as unchanged.
    /// </summary>
    private const double OriginalPasses = 3, MinPasses = 1, MaxPasses = 20;

    /// <summary>
    /// Softness presets as group, display name, passes, tightness and bounce. The softness box
    /// lists them in this exact order followed by one Custom item, and its SelectedIndex is used
    /// directly as an index here. Rows must therefore stay contiguous by group, and any added row
    /// moves the Custom index. ShowSoftness finds a row by exact equality of all three numbers, so
    /// when two rows share the same numbers, the first one is shown.
    /// </summary>
    internal static readonly (string Group, string Name, double Passes, double Tightness, int Bounce)[] Softness =
    {
        ("Basic", "Very soft", 1, 0, 0),
        ("Basic", "Soft", 2, 0, 0),
        ("Basic", "Original", 3, 0, 0),
        ("Basic", "Stiff", 6, 0, 0),

        // FIFA, from the earliest games to today
        ("FIFA & EA SPORTS FC", "FIFA 2002 (rigid)", 12, 1.05, 80),
        ("FIFA & EA SPORTS FC", "FIFA 2003 (stiff)", 10, 1.04, 90),
        ("FIFA & EA SPORTS FC", "FIFA 2004 (firm, shallow stretch)", 8, 1.03, 75),
        ("FIFA & EA SPORTS FC", "FIFA 2005 (firm, short rebound)", 6, 1.02, 60),
        ("FIFA & EA SPORTS FC", "FIFA 06 (firm, shallow)", 7, 1.03, 70),
        ("FIFA & EA SPORTS FC", "FIFA 07 (moderate, quick recovery)", 3, 1.01, 90),
        ("FIFA & EA SPORTS FC", "FIFA 09 (deep stretch, gentle ripple)", 2, 0.95, 70),
        ("FIFA & EA SPORTS FC", "FIFA 10 (soft, quick rebound)", 2, 1.01, 140),
        ("FIFA & EA SPORTS FC", "FIFA 11 (balanced)", 3, 1, 100),
        ("FIFA & EA SPORTS FC", "FIFA 12 (soft, responsive)", 2, 1, 110),
        ("FIFA & EA SPORTS FC", "FIFA 13 (flexible, balanced ripple)", 2.5, 1, 105),
        ("FIFA & EA SPORTS FC", "FIFA 14 style (firm, quick ripple)", 5, 1.02, 100),
        ("FIFA & EA SPORTS FC", "FIFA 15 (deep stretch, fast settling)", 4, 0.95, 50),
        ("FIFA & EA SPORTS FC", "FIFA 16 (smooth ripple)", 2.5, 0.97, 90),
        ("FIFA & EA SPORTS FC", "FIFA 17 (weighted, controlled)", 3, 0.96, 40),
        ("FIFA & EA SPORTS FC", "FIFA 18 (smooth, controlled swing)", 3, 0.99, 80),
        ("FIFA & EA SPORTS FC", "FIFA 19 (firm, local ripple)", 5, 1.03, 90),
        ("FIFA & EA SPORTS FC", "FIFA 20 (weighted, elastic)", 2.5, 0.97, 140),
        ("FIFA & EA SPORTS FC", "FIFA 21 (soft impact, slow recovery)", 2, 0.97, 30),
        ("FIFA & EA SPORTS FC", "FIFA 22 (elastic, realistic)", 2.5, 0.99, 130),
        ("FIFA & EA SPORTS FC", "FIFA 22 Legacy (light, quick rebound)", 2, 1.02, 130),
        ("FIFA & EA SPORTS FC", "FIFA 23 style (stretch, fast recovery)", 4, 1, 80),
        ("FIFA & EA SPORTS FC", "EA SPORTS FC 24 (controlled, settles slowly)", 3.5, 1, 60),
        ("FIFA & EA SPORTS FC", "FIFA Street 2 (tight, fast vibration)", 8, 1.06, 140),

        // PES, ISS and eFootball
        ("PES, ISS & eFootball", "ISS 64 (simple, big moves)", 1, 0.95, 200),
        ("PES, ISS & eFootball", "PES 1 (stiff, little movement)", 10, 1.04, 85),
        ("PES, ISS & eFootball", "PES 2 (firm, short rebound)", 6, 1.02, 65),
        ("PES, ISS & eFootball", "PES 3 (loose, gentle stretch)", 1.5, 0.95, 60),
        ("PES, ISS & eFootball", "PES 4 (loose, big stretch)", 1, 0.93, 60),
        ("PES, ISS & eFootball", "PES 5 (loose, deep stretch)", 1.5, 0.93, 40),
        ("PES, ISS & eFootball", "PES 6 style (loose, deep)", 2, 0.93, 30),
        ("PES, ISS & eFootball", "PES 2008 (soft, big rebound)", 2, 0.96, 200),
        ("PES, ISS & eFootball", "PES 2009 (deep, slow rebound)", 1.5, 0.94, 70),
        ("PES, ISS & eFootball", "PES 2010 (heavy, slow recovery)", 2, 0.95, 15),
        ("PES, ISS & eFootball", "PES 2011 (deep, flowing)", 1.5, 0.94, 90),
        ("PES, ISS & eFootball", "PES 2012 (soft, quick recovery)", 2, 1.01, 120),
        ("PES, ISS & eFootball", "PES 2013 style (deep, gentle rebound)", 2, 0.94, 60),
        ("PES, ISS & eFootball", "PES 2014 (heavy, fluid)", 2, 0.95, 25),
        ("PES, ISS & eFootball", "PES 2015 (smooth, deep ripple)", 2, 0.95, 85),
        ("PES, ISS & eFootball", "PES 2016 (fluid, wide ripple)", 1.5, 1.01, 110),
        ("PES, ISS & eFootball", "PES 2017 (responsive, gentle ripple)", 3, 1, 70),
        ("PES, ISS & eFootball", "PES 2018 (deep, smooth recovery)", 2, 0.94, 80),
        ("PES, ISS & eFootball", "PES 2019 (elastic, controlled rebound)", 2.5, 0.99, 110),
        ("PES, ISS & eFootball", "PES 2020 (weighted, realistic)", 3, 0.97, 60),
        ("PES, ISS & eFootball", "PES 2021 style (smooth, weighted)", 3, 0.97, 50),
        ("PES, ISS & eFootball", "eFootball (flexible, weighted)", 2.5, 0.96, 50),

        // Real football
        ("Real football", "Classic 1990s (loose, big moves)", 1, 0.94, 150),
        ("Real football", "Ultra stiff (hardly moves)", 20, 1.05, 100),
        ("Real football", "Heavy net (slow, settles late)", 2, 0.96, 10),
        ("Real football", "Premier League style (tight box)", 6, 1.03, 70),
        ("Real football", "World Cup 2006 style (broad ripple)", 2.5, 1, 100),
        ("Real football", "Loose bottom (baggy, approximate)", 1.5, 0.95, 40),
        ("Real football", "Shock absorber (no rebound)", 3, 0.97, 5),
        ("Real football", "Stadium professional (tight top, approximate)", 4, 0.97, 60),
        ("Real football", "Old Wembley (deep, loose)", 1.5, 0.93, 50),
        ("Real football", "Indoor football (short stretch, fast recovery)", 6, 1.02, 120),
        ("Real football", "Thick nylon (heavy, no rebound)", 3, 0.96, 10),
        ("Real football", "Thin nylon (light, fast flutter)", 1, 1.03, 130),
        ("Real football", "Corner ripple (approximate)", 1.5, 1.02, 100),
        ("Real football", "Progressive stretch (harder shots stretch more)", 2, 0.97, 70),

        // Fun
        ("Fun", "Elastic (stretches, springs back)", 2, 1, 300),
        ("Fun", "Wave (ripples across)", 1.5, 1.03, 120),
        ("Fun", "Jelly (very wobbly)", 1, 0.91, 250),
        ("Fun", "Pocket net (wraps the ball)", 1, 0.92, 5),
        ("Fun", "Trampoline (strong spring back)", 4, 1.04, 400),
        ("Fun", "Ocean wave (many ripples)", 1.5, 1.04, 150),
        ("Fun", "Slow motion (slow, approximate)", 1, 0.96, 20),
        ("Fun", "Rubber band (stretch and snap)", 2, 0.92, 350),
        ("Fun", "Earthquake (shaky, approximate)", 1, 1.06, 200),
        ("Fun", "Infinite wobble (keeps swinging)", 1, 1, 300),
        ("Fun", "Silk (smooth, light)", 1, 0.97, 60),
        ("Fun", "Spider web (stretches around the ball, approximate)", 2, 1.04, 20),
        ("Fun", "Curtain (swings back like fabric)", 1, 0.94, 10),
        ("Fun", "Double bounce (springs back twice)", 2, 1.02, 250),
        ("Fun", "Butterfly (flutters, approximate)", 1.5, 1.02, 180),

        // Experimental (FIFA has no settings for every one of these, so each is
        // its closest FIFA equivalent: how far it stretches, how firm its pull
        // is, and how quickly it dies down.)
        ("Experimental", "Water drop (ripples, approximate)", 1, 1.05, 140),
        ("Experimental", "Tornado (twisting, approximate)", 1, 0.95, 320),
        ("Experimental", "Accordion (folds and springs)", 1.5, 0.92, 280),
        ("Experimental", "Zero gravity (floats slowly)", 1, 0.97, 15),
        ("Experimental", "Balloon (puffs out, then shrinks)", 1, 0.9, 80),
        ("Experimental", "Magnetic net (holds the ball)", 2, 0.94, 1),
        ("Experimental", "Delayed reaction (approximate)", 1.5, 0.96, 90),
        ("Experimental", "Random (a different style every match)", 3, 0, RandomBounce),
    };

    /// <summary>
    /// Index of the Custom item, one past the last preset, because the constructor adds it last.
    /// </summary>
    private int CustomSoftness => Softness.Length;

    /// <summary>
    /// Passes for the current choice: a preset's value, 3 when nothing is selected, or the typed
    /// custom value. The custom text accepts a comma or a dot as decimal mark, so "2,5" parses as
    /// 2.5. Text that does not parse, or lies outside 1 to 20, yields 0, which OnSave treats as
    /// invalid.
    /// </summary>
    private double SelectedPasses
    {
        get
        {
            int index = SoftnessBox.SelectedIndex;
            if (index == CustomSoftness)
            {
                return double.TryParse(CustomSoftnessBox.Text.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double custom) && custom >= MinPasses && custom <= MaxPasses
                    ? custom : 0;
            }
            return index < 0 ? OriginalPasses : Softness[index].Passes;
        }
    }

    /// <summary>
    /// Tightness and bounce of the chosen preset. Custom and no selection both give (0, 0), so a
    /// custom entry changes only the passes.
    /// </summary>
    private (double Tightness, int Bounce) SelectedStyle
    {
        get
        {
            int index = SoftnessBox.SelectedIndex;
            return index < 0 || index >= Softness.Length ? (0, 0) : (Softness[index].Tightness, Softness[index].Bounce);
        }
    }

    /// <summary>
    /// Selects the preset matching all three saved numbers, or Custom when none does, and always
    /// puts the passes into the custom text box. A passes value of 0 or less stands for the
    /// original and becomes 3. So (0, 0, 0) lands on the Basic Original row, while (4.5, 0, 0)
    /// matches nothing and shows Custom with "4.5".
    /// </summary>
    private void ShowSoftness(double passes, double tight, int bounce)
    {
        if (passes <= 0)
        {
            passes = OriginalPasses;
        }
        int found = Array.FindIndex(Softness, s => s.Passes == passes && s.Tightness == tight && s.Bounce == bounce);
        // Formatted with the invariant culture and at most two decimals, so SelectedPasses reads
        // the text back unchanged.
        CustomSoftnessBox.Text = passes.ToString("0.##", CultureInfo.InvariantCulture);
        SoftnessBox.SelectedIndex = found >= 0 ? found : CustomSoftness;
    }

    private void OnSoftnessChosen(object sender, SelectionChangedEventArgs e)
    {
        // The custom passes box is visible only while Custom is selected.
        CustomSoftnessPanel.Visibility = SoftnessBox.SelectedIndex == CustomSoftness ? Visibility.Visible : Visibility.Collapsed;
    }

    // The net's sizes in cm, each kept within its own limits.
    public sealed class NetSize : INotifyPropertyChanged
    {
        /// <summary>
        /// Each backing field starts at its Original, so a new model is the original net and raises
        /// no events until a value differs.
        /// </summary>
        private int width = WidthLimit.Original;
        private int height = HeightLimit.Original;
        private int depth = DepthLimit.Original;
        private int roof = RoofLimit.Original;
        private int poleHeight = PoleHeightLimit.Original;
        private int poleBack = PoleBackLimit.Original;
        private int lift = LiftLimit.Original;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Width
        {
            get => width;
            set => Set(ref width, Clamp(value, WidthLimit));
        }

        public int Height
        {
            get => height;
            set => Set(ref height, Clamp(value, HeightLimit));
        }

        public int Depth
        {
            get => depth;
            set => Set(ref depth, Clamp(value, DepthLimit));
        }

        public int Roof
        {
            get => roof;
            set => Set(ref roof, Clamp(value, RoofLimit));
        }

        public int PoleHeight
        {
            get => poleHeight;
            set => Set(ref poleHeight, Clamp(value, PoleHeightLimit));
        }

        public int PoleBack
        {
            get => poleBack;
            set => Set(ref poleBack, Clamp(value, PoleBackLimit));
        }

        public int Lift
        {
            get => lift;
            set => Set(ref lift, Clamp(value, LiftLimit));
        }

        /// <summary>
        /// Out-of-range input is moved to the nearest bound rather than rejected: setting Depth to
        /// 1000 stores 800, and setting PoleHeight to -5 stores 10.
        /// </summary>
        private static int Clamp(int value, Limit limit) => Math.Clamp(value, limit.Min, limit.Max);

        /// <summary>
        /// Stores the value and raises PropertyChanged with the calling property's name, which
        /// CallerMemberName supplies. An unchanged value raises nothing, so a repeated Apply with
        /// the same number causes no refresh.
        /// </summary>
        private void Set(ref int store, int value, [CallerMemberName] string? name = null)
        {
            if (store == value)
            {
                return;
            }
            store = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Item type for the grouped softness view. The constructor binds to its Group and Name
    /// properties by string, so renaming them breaks grouping and display without a compile error.
    /// </summary>
    public sealed record SoftnessChoice(string Group, string Name);
}
