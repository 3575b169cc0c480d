using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LunarLauncher;

public sealed class MainForm : Form
{
    // The game's own folder, where its launcher keeps the accounts file that is read here.
    private static readonly string GameDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    private readonly ComboBox accounts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    /// <summary>
    /// The same range is enforced again in Game.Arguments.
    /// </summary>
    private readonly NumericUpDown ram = new() { Minimum = 1024, Maximum = 32768, Value = 4096, Increment = 512, Width = 80 };
    private readonly Button play = new() { Text = "Play", AutoSize = true };
    private readonly ProgressBar progress = new() { Width = 200 };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 40 };
    private readonly NotesPanel notes = new() { Dock = DockStyle.Fill };
    private UpdateFeed? feed;

    public MainForm()
    {
        Text = "Lunar Launcher";
        ClientSize = new Size(720, 480);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        bar.Controls.AddRange([accounts, new Label { Text = "RAM (MB)", AutoSize = true, Anchor = AnchorStyles.Left }, ram, play, progress]);
        Controls.AddRange([notes, bar, status]);
        play.Click += Play;
        Load += Start;
    }

    /// <summary>
    /// This is an async void handler, so every failure must be caught here or it reaches the UI
    /// thread unhandled.
    /// </summary>
    private async void Start(object? sender, EventArgs e)
    {
        var path = Path.Combine(GameDirectory, "launcher_accounts.json");
        try
        {
            var list = AccountList.Read(path);
            foreach (var account in list.Accounts) accounts.Items.Add(account);
            // If Active matches no account, Find gives null, nothing is selected, and Play asks
            // for a choice.
            accounts.SelectedItem = list.Accounts.Find(account => account.LocalId == list.Active);
        }
        catch (Exception error) { status.Text = "No accounts could be read from " + path + ": " + error.Message; }
        try
        {
            feed = await UpdateFeed.Fetch();
            notes.Text = feed.Notes;
            // The launcher ends as soon as the helper is started: under Mono the helper's parent
            // check passes only when this process is already gone.
            await SelfUpdate.Check(feed.Launcher, p => progress.Value = p, () => Process.GetCurrentProcess().Kill());
        }
        catch (Exception error) { status.Text = (status.Text + (feed == null ? " The update manifest could not be fetched: " : " The launcher update failed: ") + error.Message).Trim(); }
    }

    private async void Play(object? sender, EventArgs e)
    {
        if (accounts.SelectedItem is not Account account) { status.Text = "Choose an account first."; return; }
        // Disabling Play stops a second click from starting a parallel install or launch. The
        // finally block re-enables it even after a failure.
        play.Enabled = false;
        try
        {
            string release;
            // Without a manifest, the release recorded in current.json is launched after its files
            // verify.
            if (feed != null) release = await UpdateFeed.InstallGame(feed.Game, p => progress.Value = p);
            else { release = UpdateFeed.CurrentGame(); Game.Verify(release); }
            Game.Launch(release, account, (int)ram.Value, GameDirectory);
            status.Text = "The game was started as " + account.Name + ".";
        }
        catch (Exception error) { status.Text = error.Message; }
        finally { play.Enabled = true; }
    }
}
