/*
 * Runs the net editing window: it loads saved settings into the size model, texture choice and
 * softness choice, keeps the text boxes and the model in step, previews textures, and writes
 * everything back on Save. Each size box is tied to its model property by a tuple of box, limit,
 * getter and setter, and the model's change event refreshes all boxes and re-matches the size
 * preset. Texture choices form one flat combo list whose index ranges mean original, stock style,
 * picture and flat colour, and the choice is stored in settings as a short prefixed string. Saving
 * checks every box first, writes texture files only when the texture changed or is a picture, then
 * stores the settings, with zeros meaning original.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace Fifa08Launcher;

public partial class GoalNetWindow : Window
{
    private readonly LauncherSettings settings;
    private readonly string dataFolder;
    /// <summary>
    /// Texture box indices: 0 is each stadium's own texture and 9 is "My picture". Stock styles sit
    /// between them and the colours follow, so the style names added before the picture entry must
    /// keep it at index 9.
    /// </summary>
    private const int OriginalTexture = 0, PictureTexture = 9;
    /// <summary>
    /// The texture setting last written to disk; Save compares against it to skip rewriting
    /// unchanged texture files.
    /// </summary>
    private string savedTexture;
    /// <summary>
    /// Path of the chosen picture, empty when none. An empty path with the picture entry selected
    /// counts as no texture.
    /// </summary>
    private string picturePath = "";

    // Each box keeps its own range, its own value and where it is shown.
    private readonly List<(TextBox Box, Limit Limit, Func<int> Current, Action<int> Apply)> fields;

    public GoalNetWindow(LauncherSettings settings, string dataFolder)
    {
        InitializeComponent();
        this.settings = settings;
        this.dataFolder = dataFolder;
        // The order here is the order of every Sizes array in Styles.
        fields = new()
        {
            (WidthBox, WidthLimit, () => net.Width, v => net.Width = v),
            (HeightBox, HeightLimit, () => net.Height, v => net.Height = v),
            (DepthBox, DepthLimit, () => net.Depth, v => net.Depth = v),
            (RoofBox, RoofLimit, () => net.Roof, v => net.Roof = v),
            (PoleHeightBox, PoleHeightLimit, () => net.PoleHeight, v => net.PoleHeight = v),
            (PoleBackBox, PoleBackLimit, () => net.PoleBack, v => net.PoleBack = v),
            (LiftBox, LiftLimit, () => net.Lift, v => net.Lift = v),
        };

        // A saved width of 0 means the original net was saved, because Save writes zeros for all
        // sizes in that case. Width and lift go straight to the setters, which clamp them, while
        // the other sizes fall back to their originals when 0.
        if (settings.NetWidth > 0)
        {
            net.Width = settings.NetWidth;
            net.Height = Saved(settings.NetHeight, HeightLimit);
            net.Depth = Saved(settings.NetDepth, DepthLimit);
            net.Roof = Saved(settings.NetRoof, RoofLimit);
            net.PoleHeight = Saved(settings.NetPoleHeight, PoleHeightLimit);
            net.PoleBack = Saved(settings.NetPoleBack, PoleBackLimit);
            // Lift skips Saved because 0 is a real value for it and negative lifts are allowed.
            net.Lift = settings.NetLift;
        }
        List<string> names = new(Array.ConvertAll(Styles, s => s.Name));
        // Custom sits at index Styles.Length, which ShowStyle selects when no preset matches.
        names.Add("Custom");
        StyleBox.ItemsSource = names;
        // Subscribed after the saved sizes are loaded, so those assignments trigger no refresh;
        // the calls below do it once instead.
        net.PropertyChanged += delegate (object? _, PropertyChangedEventArgs _)
        {
            ShowValuesInBoxes();
            ShowStyle();
        };
        ShowStyle();
        Preview.Show(net);
        ShowValuesInBoxes();
        List<string> textures = new() { "Original (each stadium's own)" };
        textures.AddRange(NetTexture.StyleNames);
        textures.Add("My picture");
        textures.AddRange(Array.ConvertAll(NetColors, c => c.Name));
        TextureBox.ItemsSource = textures;

        // Custom is appended last, so its index equals Softness.Length, the CustomSoftness value
        // that the softness properties test for.
        var choices = new List<SoftnessChoice>(Array.ConvertAll(Softness, s => new SoftnessChoice(s.Group, s.Name)));
        choices.Add(new SoftnessChoice("Your own", "Custom"));
        var view = new ListCollectionView(choices);
        view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        SoftnessBox.ItemsSource = view;
        SoftnessBox.DisplayMemberPath = "Name";
        ShowSoftness(settings.NetSoftness, settings.NetTightness, settings.NetBounce);
        // A null saved texture is treated as the original.
        savedTexture = settings.NetTexture ?? "";
        ShowTextureChoice(savedTexture);
        StatusText.Text = IsOriginal ? "The original net is used." : "Your saved net is used in every match.";
        ShowMesh();
    }

    // The PES 6 hexagon net, taken from an Xbox 360 disc image, instead of FIFA 08's own.
    private void ShowMesh()
    {
        bool on = PesNet.IsOn(dataFolder);
        MeshStatus.Text = on ? "Now: PES 6 hexagon net." : "Now: FIFA 08's own net.";
        PesNetButton.Content = on ? "Back to FIFA 08's net" : "PES 6 hexagon net...";
    }

    /// <summary>
    /// Toggles the hexagon mesh: removes it when it is present, otherwise asks for a disc image and
    /// builds the mesh into the data folder. Any failure is shown as a warning, and the cursor is
    /// reset in finally, including after a cancelled dialog. The label refresh runs after a success
    /// or a failure, but not after a cancel, since nothing changed then.
    /// </summary>
    private void OnPesNet(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PesNet.IsOn(dataFolder))
            {
                PesNet.Remove(dataFolder);
            }
            else
            {
                OpenFileDialog picker = new()
                {
                    Title = "Open your PES 6 (Xbox 360) disc image",
                    Filter = "Xbox 360 disc image (*.iso)|*.iso|All files|*.*",
                };
                if (picker.ShowDialog(this) != true)
                {
                    return;
                }
                Cursor = Cursors.Wait;
                PesNet.Build(picker.FileName, dataFolder);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "PES 6 net", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Cursor = null;
        }
        ShowMesh();
    }

    /// <summary>
    /// A saved value of zero or below means not set and gives the original; for example, a saved
    /// roof of 0 becomes 198.
    /// </summary>
    private static int Saved(int value, Limit limit) => value > 0 ? value : limit.Original;

    /// <summary>
    /// True only when every size equals its original, no texture is chosen, passes are 3, and
    /// tightness and bounce are both zero. A Custom entry with passes 3 also counts, since
    /// SelectedStyle gives (0, 0) for Custom.
    /// </summary>
    private bool IsOriginal =>
        fields.TrueForAll(f => f.Current() == f.Limit.Original) && TextureSetting == "" && SelectedPasses == OriginalPasses
        && SelectedStyle == (0.0, 0);

    /// <summary>
    /// Encodes the texture box as a settings string: empty for the original or for the picture
    /// entry with no path, "picture:" plus the path, "color:" plus the colour index, or "style:"
    /// plus the stock style index. For example, index 11 gives "color:1", the blue net, and index 3
    /// gives "style:2".
    /// </summary>
    private string TextureSetting
    {
        get
        {
            int chosen = TextureBox.SelectedIndex;
            if (chosen <= OriginalTexture)
            {
                return "";
            }
            if (chosen == PictureTexture)
            {
                return picturePath.Length > 0 ? "picture:" + picturePath : "";
            }
            return chosen > PictureTexture
                ? $"color:{chosen - PictureTexture - 1}"
                : $"style:{chosen - 1}";
        }
    }

    /// <summary>
    /// Reverses TextureSetting. A style or colour number that fails to parse or is out of range
    /// falls back to the original, and so does any unknown text. A picture path is restored as
    /// stored, without checking the file. The explicit ShowTexture call is needed because
    /// OnTextureChosen returns early while the window is not yet loaded.
    /// </summary>
    private void ShowTextureChoice(string setting)
    {
        if (setting.StartsWith("style:") && int.TryParse(setting["style:".Length..], out int style) && style >= 0 && style < NetTexture.Count)
        {
            TextureBox.SelectedIndex = style + 1;
        }
        else if (setting.StartsWith("color:") && int.TryParse(setting["color:".Length..], out int color) && color >= 0 && color < NetColors.Length)
        {
            TextureBox.SelectedIndex = PictureTexture + 1 + color;
        }
        else if (setting.StartsWith("picture:"))
        {
            picturePath = setting["picture:".Length..];
            TextureBox.SelectedIndex = PictureTexture;
        }
        else
        {
            TextureBox.SelectedIndex = OriginalTexture;
        }
        ShowTexture();
    }

    private void OnTextureChosen(object sender, SelectionChangedEventArgs e)
    {
        // Ignored before the window is loaded, so selections made in the constructor do not open
        // dialogs. Picking My picture with no path yet goes straight to the file dialog.
        if (!IsLoaded)
        {
            return;
        }
        if (TextureBox.SelectedIndex == PictureTexture && picturePath.Length == 0)
        {
            OnChoosePicture(sender, e);
            return;
        }
        ShowTexture();
    }

    /// <summary>
    /// A cancelled dialog keeps any earlier path; with no path at all, the box falls back to the
    /// original. Setting SelectedIndex re-enters OnTextureChosen, which now finds either a path or
    /// the original index, so the dialog is not reopened.
    /// </summary>
    private void OnChoosePicture(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose a picture for the nets",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
        };
        if (dialog.ShowDialog(this) == true)
        {
            picturePath = dialog.FileName;
        }
        TextureBox.SelectedIndex = picturePath.Length > 0 ? PictureTexture : OriginalTexture;
        ShowTexture();
    }

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit, so the file is not held open afterwards.
    /// Freeze makes the bitmap read-only so that it can be reused.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource LoadPicture(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    // One texture file per stadium. A picture is squeezed to the game's own 128 x 128.
    private byte[][]? BuildTextures()
    {
        int chosen = TextureBox.SelectedIndex;
        if (chosen <= OriginalTexture || (chosen == PictureTexture && picturePath.Length == 0))
        {
            // Null means there is nothing to write: the original texture, or the picture entry
            // without a picture.
            return null;
        }
        byte[][] files = new byte[NetTexture.Count][];
        if (chosen == PictureTexture)
        {
            var picture = LoadPicture(picturePath);
            for (int stadium = 0; stadium < NetTexture.Count; stadium++)
            {
                // The picture is encoded against each stadium's own original file, so every
                // stadium gets its own output array.
                files[stadium] = NetTexture.Encode(NetTexture.Original(dataFolder, stadium), picture, int.MaxValue);
            }
        }
        else if (chosen > PictureTexture)
        {
            var (_, r, g, b) = NetColors[chosen - PictureTexture - 1];
            // Cloned so that tinting does not alter the array NetTexture.Original returned. The
            // one tinted array is then shared by every stadium slot.
            byte[] texture = (byte[])NetTexture.Original(dataFolder, 0).Clone();
            BallTexture.Tint(texture, r, g, b);
            for (int stadium = 0; stadium < NetTexture.Count; stadium++)
            {
                files[stadium] = texture;
            }
        }
        else
        {
            // A stock style is the original texture of stadium chosen − 1, placed by reference
            // into every slot; for example, "style:2" uses the third stadium's file.
            byte[] texture = NetTexture.Original(dataFolder, chosen - 1);
            for (int stadium = 0; stadium < NetTexture.Count; stadium++)
            {
                files[stadium] = texture;
            }
        }
        return files;
    }

    /// <summary>
    /// Previews the first stadium's texture for the current choice and updates the button and the
    /// note. Any load, build or decode failure clears the preview and shows the message, rather
    /// than throwing out of a selection event.
    /// </summary>
    private void ShowTexture()
    {
        try
        {
            int chosen = TextureBox.SelectedIndex;
            PictureButton.Content = chosen == PictureTexture ? "Choose another picture..." : "Choose picture...";
            if (chosen <= OriginalTexture)
            {
                TexturePreview.Source = NetTexture.Decode(NetTexture.Original(dataFolder, 0));
                TextureNote.Text = "Each stadium keeps its own net (white, striped...). Shown: the white one.";
            }
            else
            {
                TexturePreview.Source = NetTexture.Decode(BuildTextures()![0]);
                TextureNote.Text = chosen == PictureTexture
                    ? Path.GetFileName(picturePath) + ", squeezed to 128 x 128 like the game's own. The top part covers the roof, the lower part the back and sides."
                    : "Every net uses this texture, the practice arena too.";
            }
        }
        catch (Exception exception)
        {
            TexturePreview.Source = null;
            TextureNote.Text = "Could not show the texture: " + exception.Message;
        }
    }

    /// <summary>
    /// Set while the boxes are filled from the model, so the TextChanged events this causes are not
    /// read back as typing.
    /// </summary>
    private bool updatingBoxes;

    private void ShowValuesInBoxes()
    {
        updatingBoxes = true;
        foreach (var field in fields)
        {
            field.Box.Text = field.Current().ToString();
        }
        updatingBoxes = false;
    }

    /// <summary>
    /// Applies a typed value only when it parses and lies within the field's limits. Partial or
    /// out-of-range text leaves the model alone and stays in the box until Save rejects it. An
    /// accepted value raises PropertyChanged, which rewrites the boxes and re-matches the size
    /// preset.
    /// </summary>
    private void OnSizeTyped(object sender, TextChangedEventArgs e)
    {
        if (updatingBoxes || !IsLoaded)
        {
            return;
        }
        foreach (var field in fields)
        {
            if (field.Box == sender && int.TryParse(field.Box.Text, out int value) && value >= field.Limit.Min && value <= field.Limit.Max)
            {
                field.Apply(value);
            }
        }
    }

    /// <summary>
    /// Order matters here: all boxes are checked before anything is written, texture files are
    /// written before any setting changes, and a failed write returns early, so the settings never
    /// point at a texture that was not written. For example, a Width box holding 2000 stops the
    /// save with "Width must be 300-1500 cm."
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        foreach (var field in fields)
        {
            if (!int.TryParse(field.Box.Text, out int value) || value < field.Limit.Min || value > field.Limit.Max)
            {
                StatusText.Text = $"{field.Limit.Name} must be {field.Limit.Min}-{field.Limit.Max} cm.";
                return;
            }
        }
        if (SelectedPasses == 0)
        {
            StatusText.Text = $"Custom softness must be {MinPasses}-{MaxPasses}.";
            return;
        }
        // Rewrites each box from the model, so text that parsed to an unchanged value, such as
        // "0744", is shown as "744".
        ShowValuesInBoxes();
        // A texture that has changed is written even when the dimensions did not move.
        string texture = TextureSetting;
        // A picture is rewritten on every save, so a changed file behind the same path is picked
        // up.
        if (texture != savedTexture || texture.StartsWith("picture:"))
        {
            if (Process.GetProcessesByName("fifa08").Length > 0)
            {
                StatusText.Text = "Close FIFA 08 first: the game keeps the texture file open while it runs.";
                return;
            }
            try
            {
                NetTexture.WriteMod(dataFolder, BuildTextures()!);
            }
            catch (Exception exception)
            {
                StatusText.Text = "Could not save the texture: " + exception.Message;
                return;
            }
            savedTexture = texture;
        }
        settings.NetTexture = texture;
        // Original passes are stored as 0, which ShowSoftness turns back into 3 the next time the
        // window opens.
        settings.NetSoftness = SelectedPasses == OriginalPasses ? 0 : SelectedPasses;
        settings.NetTightness = SelectedStyle.Tightness;
        settings.NetBounce = SelectedStyle.Bounce;
        settings.NetPesStyle = false;
        // For the original net every size is stored as 0, which the constructor reads as not set
        // because NetWidth is not above 0.
        bool original = IsOriginal;
        settings.NetWidth = original ? 0 : net.Width;
        settings.NetHeight = original ? 0 : net.Height;
        settings.NetDepth = original ? 0 : net.Depth;
        settings.NetRoof = original ? 0 : net.Roof;
        settings.NetPoleHeight = original ? 0 : net.PoleHeight;
        settings.NetPoleBack = original ? 0 : net.PoleBack;
        settings.NetLift = original ? 0 : net.Lift;
        settings.Save();
        StatusText.Text = original ? "Saved: the original net is used." : "Saved. Press Play to see the new nets (restart the game if it is running).";
    }

    /// <summary>
    /// Resets sizes, texture and softness in the window only; nothing is saved. Each Apply raises
    /// PropertyChanged, so the boxes refresh and the size preset box ends on the first preset,
    /// whose sizes equal the originals. ShowSoftness(0, 0, 0) then selects the Basic Original
    /// softness.
    /// </summary>
    private void OnRestore(object sender, RoutedEventArgs e)
    {
        net.Depth = DepthLimit.Original;
        foreach (var field in fields)
        {
            field.Apply(field.Limit.Original);
        }
        TextureBox.SelectedIndex = OriginalTexture;
        ShowTexture();
        ShowSoftness(0, 0, 0);
        StatusText.Text = "Original net set. Click Save to keep it.";
    }
}
