/*
 * Exercises the tray app's user interface as a self-check. It builds a sample usage snapshot and
 * feeds it through the tray presentation, hover popup, compact window, details, usage and settings
 * forms. It asserts on their labels, colors, layout and saved settings, and writes PNG captures of
 * each state into one output directory. Every failed check throws InvalidOperationException, so a
 * run that returns has passed each assertion it reached. Save runs the checks in sequence, while
 * CheckTrayLifecycle runs a timer-driven message loop around the tray context. Forms are shown,
 * drawn and hidden through RenderForm, which also paints child controls itself when running on
 * Mono.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ClaudeUsageViewer;

internal static class PreviewRenderer {
    public static void Save(string outputDirectory) {
        Directory.CreateDirectory(outputDirectory);
        // Captured once so every check measures expiry against the same instant; the two windows
        // reset two hours and five days after it.
        var now = DateTimeOffset.Now;
        CheckThemeSettings(outputDirectory);
        // Used values of 25 and 40 percent become the 75 % and 60 % remaining figures that the
        // label and tooltip assertions below search for.
        var snapshot = new Core.UsageSnapshot("claude",
            new(25, now.AddHours(2), now), new(40, now.AddDays(5), now), now,
            null, null, null, null);
        CheckTrayFormatting(snapshot, now);
        CheckPopupRendering(snapshot, now, outputDirectory);
        CheckCompactRendering(snapshot, now, outputDirectory);
        using var details = new DetailsForm(true, ThemeMode.Light);
        details.UpdateUsage(snapshot, null, null, false, now);
        RenderForm(details, Path.Combine(outputDirectory, "details.png"));
        details.SetTheme(ThemeMode.Dark);
        Assert(details.BackColor == ThemePalette.DarkPalette.Background, "Details dark theme did not apply.");
        RenderForm(details, Path.Combine(outputDirectory, "details-dark.png"));
        // A null snapshot with an error message renders the failure state, captured first in dark
        // and then in light.
        details.UpdateUsage(null, "Claudeのログイン状態とネットワークを確認してください。", null, false, now);
        RenderForm(details, Path.Combine(outputDirectory, "error-dark.png"));
        details.SetTheme(ThemeMode.Light);
        RenderForm(details, Path.Combine(outputDirectory, "error.png"));
        // Only the weekly window is dropped here, so the details form must keep showing 75 % for
        // the five-hour window beside the weekly error.
        details.UpdateUsage(snapshot with {
            Weekly = null,
            WeeklyError = "このアカウントから1週間枠が返されませんでした。",
        }, null, null, false, now);
        Assert(Descendants(details).OfType<Label>().Any(label => label.Text == "75 %"),
            "Missing weekly data hid five-hour data.");
        RenderForm(details, Path.Combine(outputDirectory, "weekly-unavailable.png"));
        // Moving the clock to exactly the five-hour reset must leave no percentage label except
        // the "-- %" placeholder and the weekly "60 %", whose reset is still five days out.
        details.UpdateUsage(snapshot, null, null, false, now.AddHours(2));
        Assert(!Descendants(details).OfType<Label>().Any(label => label.Text.EndsWith(" %")
            && label.Text is not ("-- %" or "60 %")), "Expired data remained visible.");
        Assert(Descendants(details).OfType<Label>().Any(label => label.Text == "60 %"),
            "Five-hour expiry hid valid weekly quota.");
        // Label and Button texts are matched exactly, so changing any displayed string means
        // changing the matching assertion text.
        Assert(Descendants(details).OfType<Button>().Any(button => button.Text == "使用量確認"),
            "Details has no usage button.");
        CheckUsageRendering(outputDirectory);
        using var settings = new SettingsForm(new() { Theme = ThemeMode.Light });
        RenderForm(settings, Path.Combine(outputDirectory, "settings.png"));
        // Single throws unless the settings form holds exactly one ThemeComboBox anywhere in its
        // control tree.
        var combo = Descendants(settings).OfType<ThemeComboBox>().Single();
        // Index 2 previews dark, index 1 light and index 0 System, which must resolve to whatever
        // palette ResolvePalette picks for the current system.
        combo.SelectedIndex = 2;
        Assert(settings.BackColor == ThemePalette.DarkPalette.Background, "Theme selection did not preview dark mode.");
        RenderForm(settings, Path.Combine(outputDirectory, "settings-dark.png"));
        // The callback runs after Show so focus can land on the profile editor; the borders are
        // checked while that focus is held and before the capture.
        RenderForm(settings, Path.Combine(outputDirectory, "settings-dark-focused.png"), form => {
            var editor = Descendants(form).OfType<TextBox>()
                .Single(editor => editor.Name == "ClaudeProfileDirectory");
            form.Activate();
            editor.Select();
            editor.Focus();
            CheckInputBorders(form, ThemePalette.DarkPalette);
        });
        combo.SelectedIndex = 1;
        RenderForm(settings, Path.Combine(outputDirectory, "settings-light-focused.png"), form => {
            var editor = Descendants(form).OfType<TextBox>()
                .Single(editor => editor.Name == "ClaudeProfileDirectory");
            form.Activate();
            editor.Select();
            editor.Focus();
            CheckInputBorders(form, ThemePalette.Light);
        });
        combo.SelectedIndex = 0;
        Assert(settings.BackColor == ThemedForm.ResolvePalette(ThemeMode.System).Background,
            "System theme did not resolve.");
        // The sheet is split into a light top half and a dark bottom half at y = 115, so every
        // icon is drawn on both backgrounds.
        using var sheet = new Bitmap(640, 230);
        using var gfx = Graphics.FromImage(sheet);
        gfx.Clear(Color.FromArgb(247, 249, 252));
        using var sample = new SolidBrush(Color.FromArgb(24, 24, 24));
        gfx.FillRectangle(sample, 0, 115, 640, 115);
        var percentages = new int?[] { 100, 75, 20, 10, 0, null };
        using var font = new Font("Segoe UI", 10);
        // Columns sit 104 px apart: column 5 places its 16 px icon at x = 544, its 32 px icon at x
        // = 568, and its label at x = 544, y = 58 or 173.
        for (var column = 0; column < percentages.Length; column++) {
            // A null percentage renders as "--", so the last column shows the unknown-value icon.
            var text = percentages[column]?.ToString() ?? "--";
            for (var row = 0; row < 2; row++) {
                using var small = IconRenderer.RenderBitmap(text, percentages[column], 16);
                using var large = IconRenderer.RenderBitmap(text, percentages[column], 32);
                gfx.DrawImageUnscaled(small, 24 + column * 104, 18 + row * 115);
                gfx.DrawImageUnscaled(large, 48 + column * 104, 12 + row * 115);
                gfx.DrawString(text + "%", font, row == 0 ? Brushes.Black : Brushes.White,
                    24 + column * 104, 58 + row * 115);
                // Each rendered icon must come back at least 16 px wide, or the sheet is abandoned
                // before saving.
                using var icon = IconRenderer.Create(text, percentages[column]);
                if (icon.Width < 16)
                    throw new InvalidOperationException("Icon generation failed.");
            }
        }
        sheet.Save(Path.Combine(outputDirectory, "icons.png"), ImageFormat.Png);
    }

    /// <summary>
    /// Runs the real tray context inside Application.Run, with a 400 ms WinForms timer acting as
    /// the test script. Reset notifications are collected into a list instead of being shown, so
    /// they can be verified afterwards.
    /// </summary>
    public static void CheckTrayLifecycle(string outputDirectory) {
        var notifications = new List<ResetNotification>();
        using var context = new TrayApplicationContext(true, true, notifications.Add);
        using var timer = new System.Windows.Forms.Timer { Interval = 400 };
        Exception? failure = null;
        var ticks = 0;
        // Tick handlers run on the UI thread inside the message loop, so any exception is stored
        // and the loop is ended rather than letting it escape Application.Run.
        timer.Tick += (_, _) => {
            try {
                // Ticks 1 and 5 open the details window; ticks 2, 3 and 6 only give the context
                // time between steps.
                if (++ticks is 1 or 5) context.ShowDetails();
                // By tick 4, about 1.6 s in, the details window must already show both refreshed
                // quotas (75 % and 60 %) before the theme, tray, compact and notification checks
                // run.
                if (ticks == 4) {
                    var details = Application.OpenForms
                        .OfType<DetailsForm>().Single();
                    if (!Descendants(details).OfType<Label>().Any(label => label.Text == "75 %"))
                        throw new InvalidOperationException("Background refresh did not update the details window.");
                    Assert(Descendants(details).OfType<Label>().Any(label => label.Text == "60 %"),
                        "Weekly background refresh did not update.");
                    details.SetTheme(ThemeMode.Dark);
                    Assert(details.BackColor == ThemePalette.DarkPalette.Background,
                        "Tray details did not switch theme.");
                    context.VerifyTrayPresentation(outputDirectory);
                    context.VerifyCompactWindow(outputDirectory);
                    context.VerifyResetNotifications(notifications, outputDirectory);
                    details.Close();
                }
                // Tick 7 closes the window reopened at tick 5, then stops the timer and ends the
                // loop.
                if (ticks == 7) {
                    Application.OpenForms.OfType<DetailsForm>()
                        .Single().Close();
                    timer.Stop();
                    context.ExitThread();
                }
            } catch (Exception exception) {
                failure = exception;
                timer.Stop();
                context.ExitThread();
            }
        };
        timer.Start();
        Application.Run(context);
        // The failure is rethrown only after Application.Run returns, and the pass summary is
        // written only when no tick failed.
        if (failure is not null) throw failure;
        File.WriteAllText(Path.Combine(outputDirectory, "ui-verification.txt"),
            "PASS reset detection and deduplication, combined notifications, individual ON/OFF and no replay, Windows notification submission, notification settings persistence, compact full-area drag and topmost, hover popup, native tray, both quota updates and graceful exit.");
    }

    /// <summary>
    /// Requires exactly three theme-bordered inputs, each wrapping one borderless TextBox whose
    /// background matches the palette Surface color.
    /// </summary>
    private static void CheckInputBorders(Form form, ThemePalette palette) {
        var inputs = Descendants(form).OfType<ThemedInputBorder>().ToArray();
        Assert(inputs.Length == 3, "All input fields must use theme-drawn borders.");
        foreach (var input in inputs) {
            var editor = input.Controls.OfType<TextBox>().Single();
            Assert(editor.BorderStyle == BorderStyle.None && editor.BackColor == palette.Surface,
                "Native input border or incorrect input background is still enabled.");
            using var bitmap = new Bitmap(input.Width, input.Height);
            input.DrawToBitmap(bitmap, new(Point.Empty, input.Size));
            // The focused editor is expected to show the Muted color on its border, and any other
            // editor the Border color.
            var expected = (editor.Focused ? palette.Muted : palette.Border).ToArgb();
            // One pixel is sampled from the middle of each edge; for a 200 by 30 input these are
            // (100, 0), (100, 29), (0, 15) and (199, 15).
            Assert(bitmap.GetPixel(input.Width / 2, 0).ToArgb() == expected
                && bitmap.GetPixel(input.Width / 2, input.Height - 1).ToArgb() == expected
                && bitmap.GetPixel(0, input.Height / 2).ToArgb() == expected
                && bitmap.GetPixel(input.Width - 1, input.Height / 2).ToArgb() == expected,
                "Input border colors differ between edges.");
        }
    }

    private static void CheckTrayFormatting(Core.UsageSnapshot snapshot, DateTimeOffset now) {
        var presentation = TrayPresentation.Create(snapshot, false, false, now);
        var lines = presentation.ToolTip.Split('\n');
        // The tooltip must have exactly three lines: a title, then the five-hour and weekly
        // remaining values, each with its reset time.
        Assert(lines is ["Claude Usage Limits", var fiveHour, var weekly]
            && fiveHour.StartsWith("5h:  75% | Reset: ")
            && weekly.StartsWith("1w:  60% | Reset: "),
            "Tooltip does not match the requested three-line format.");
        // The weekly reset text must contain the reset converted to local time as MM/dd HH:mm, and
        // the whole tooltip must stay within 127 characters.
        Assert(presentation.ToolTip.Length <= 127 && presentation.WeeklySummary.Contains("60%")
            && presentation.WeeklyReset.Contains(snapshot.Weekly!.ResetsAt!.Value.ToLocalTime().ToString("MM/dd HH:mm")),
            "Tooltip length or weekly menu reset is incorrect.");
        // Both resets fall one hour after fixedNow, so neither window has expired; used values of
        // 88 and 66 give the 12% and 34% remaining shown in the expected text.
        var fixedTime = new DateTimeOffset(new DateTime(2027, 1, 1, 1, 23, 0, DateTimeKind.Local));
        var fixedNow = fixedTime.AddHours(-1);
        Assert(TrayPresentation.Create(new("claude",
            new(88, fixedTime, fixedNow), new(66, fixedTime, fixedNow), fixedNow), false, false, fixedNow).ToolTip
            == "Claude Usage Limits\n5h:  12% | Reset: 01/01 01:23\n1w:  34% | Reset: 01/01 01:23",
            "Requested sample format differs.");
        // A missing weekly window must keep the five-hour 75 while replacing the weekly line with
        // placeholder dashes.
        var missingWeekly = TrayPresentation.Create(snapshot with { Weekly = null }, false, false, now);
        Assert(missingWeekly.FiveHourRemaining == 75 && missingWeekly.WeeklySummary.EndsWith("--%")
            && missingWeekly.ToolTip.Split('\n')[2] == "1w:  --% | Reset: --/-- --:--",
            "Missing weekly quota was not hidden.");
        // A reset time equal to now already counts as expired, so the weekly value is hidden and
        // its reset text ends with the unknown marker.
        var expiredWeekly = TrayPresentation.Create(snapshot with {
            Weekly = snapshot.Weekly with { ResetsAt = now },
        }, false, false, now);
        Assert(expiredWeekly.FiveHourRemaining == 75 && expiredWeekly.WeeklySummary.EndsWith("--%")
            && expiredWeekly.WeeklyReset.EndsWith("不明"),
            "Expired weekly quota remained visible.");
        // The mirror case: an expired five-hour window yields null for that window, while the
        // weekly 60% stays in the third tooltip line.
        var expiredFiveHour = TrayPresentation.Create(snapshot with {
            FiveHour = snapshot.FiveHour with { ResetsAt = now },
        }, false, false, now);
        Assert(expiredFiveHour.FiveHourRemaining is null
            && expiredFiveHour.ToolTip.Split('\n')[2].Contains(" 60%"),
            "Five-hour expiry hid valid weekly quota.");
        // Setting the second flag must drop both quota values even though the snapshot itself is
        // valid.
        var failure = TrayPresentation.Create(snapshot, true, false, now);
        Assert(failure.FiveHourRemaining is null && failure.WeeklySummary.EndsWith("--%"),
            "Failure retained stale quota.");
        // With no snapshot, both quota lines keep the full layout and use only placeholders.
        Assert(TrayPresentation.Create(null, false, true, now).ToolTip.Split('\n')
            .Skip(1).All(line => line.Contains(" --% | Reset: --/-- --:--")),
            "Initial unknown values do not preserve the requested format.");
        // Zero used means 100% remaining on both lines, the widest values, so this case checks
        // that the [DEMO] marker still fits within 127 characters.
        var demo = TrayPresentation.Create(snapshot with {
            FiveHour = snapshot.FiveHour with { UsedPercent = 0 },
            Weekly = snapshot.Weekly with { UsedPercent = 0 },
        }, false, true, now);
        Assert(demo.ToolTip.Length <= 127 && demo.ToolTip.Split('\n').Length == 3
            && demo.ToolTip.Contains("[DEMO]"),
            "Full/demo quotas exceed the tooltip limit.");
    }

    private static void CheckPopupRendering(Core.UsageSnapshot snapshot, DateTimeOffset now,
        string outputDirectory) {
        using var popup = new UsagePopupForm(false);
        foreach (var theme in new[] { ThemeMode.Light, ThemeMode.Dark }) {
            popup.SetPresentation(TrayPresentation.Create(snapshot, false, false, now), theme);
            popup.VerifyLayout();
            RenderForm(popup, Path.Combine(outputDirectory, $"hover-{theme.ToString().ToLowerInvariant()}.png"));
        }
        // Zero and 91 percent used give 100 and 9 remaining, the extremes captured in
        // hover-100-and-9.png.
        var exhausted = snapshot with {
            FiveHour = snapshot.FiveHour with { UsedPercent = 0 },
            Weekly = snapshot.Weekly with { UsedPercent = 91 },
        };
        popup.SetPresentation(TrayPresentation.Create(exhausted, false, false, now), ThemeMode.Dark);
        popup.VerifyLayout();
        RenderForm(popup, Path.Combine(outputDirectory, "hover-100-and-9.png"));
        popup.SetPresentation(TrayPresentation.Create(null, false, false, now), ThemeMode.Dark);
        popup.VerifyLayout();
        RenderForm(popup, Path.Combine(outputDirectory, "hover-unknown.png"));
        // The second work area lies left of and above the origin, so placement must also hold for
        // negative coordinates.
        foreach (var screen in new[] {
            new Rectangle(0, 0, 1920, 1040),
            new Rectangle(-1600, -200, 1600, 900),
        }) {
            // The 20 by 20 anchor is put at each work-area corner; for the second area these
            // corners are (-1600, -200) and (-20, 680).
            foreach (var point in new[] { screen.Location,
                new Point(screen.Right - 20, screen.Bottom - 20) }) {
                var place = UsagePopupForm.PlacePopup(popup.Size,
                    new(point, new Size(20, 20)), screen);
                Assert(screen.Contains(place), "Popup is outside the monitor work area.");
            }
        }
    }

    /// <summary>
    /// Beyond rendering, this checks that the compact window starts without TopMost, that it stays
    /// in place when its data changes, and that its close command disposes it.
    /// </summary>
    private static void CheckCompactRendering(Core.UsageSnapshot snapshot,
        DateTimeOffset now, string outputDirectory) {
        using var compact = new CompactUsageForm();
        Assert(!compact.TopMost, "Compact window should default to normal z-order.");
        compact.SetPresentation(TrayPresentation.Create(snapshot, false, false, now), ThemeMode.Light);
        compact.VerifyLayout();
        RenderForm(compact, Path.Combine(outputDirectory, "compact-light.png"));
        compact.SetPresentation(TrayPresentation.Create(snapshot, false, false, now), ThemeMode.Dark);
        compact.VerifyLayout();
        // Interaction and refresh are verified while the form is shown, before the dark capture is
        // taken.
        RenderForm(compact, Path.Combine(outputDirectory, "compact-dark.png"), form => {
            ((CompactUsageForm)form).VerifyInteraction(outputDirectory);
            var previousLocation = form.Location;
            ((CompactUsageForm)form).SetPresentation(TrayPresentation.Create(snapshot with {
                FiveHour = snapshot.FiveHour with { UsedPercent = 0 },
                Weekly = snapshot.Weekly with { UsedPercent = 91 },
            }, false, false, now), ThemeMode.Dark);
            Assert(form.Location == previousLocation, "Refreshing compact data moved the window.");
        });
        compact.VerifyCloseCommand();
        Assert(compact.IsDisposed, "Compact close menu did not close the window.");
    }

    /// <summary>
    /// Theme resolution takes the system dark check as a delegate, so both system states can be
    /// tested without changing the OS setting.
    /// </summary>
    private static void CheckThemeSettings(string outputDirectory) {
        Assert(ThemedForm.ResolvePalette(ThemeMode.System, () => true).Dark, "System dark resolution failed.");
        Assert(!ThemedForm.ResolvePalette(ThemeMode.System, () => false).Dark, "System light resolution failed.");
        Assert(ThemedForm.ResolvePalette(ThemeMode.Dark, () => false).Dark, "Explicit dark followed system light.");
        Assert(!ThemedForm.ResolvePalette(ThemeMode.Light, () => true).Dark, "Explicit light followed system dark.");
        var path = Path.Combine(outputDirectory, "test-settings.json");
        // This JSON has no theme or notification keys, so loading it must fill in System theme and
        // both notifications ON, keep the 120 s interval, and report no recovery.
        File.WriteAllText(path, "{\"ClaudeProfileDirectory\":\"\",\"RefreshIntervalSeconds\":120}");
        var loaded = AppSettings.Load(out var recovered, path);
        Assert(recovered is null && loaded.Theme == ThemeMode.System &&
            loaded.RefreshIntervalSeconds == 120 && loaded.NotifyFiveHourReset
            && loaded.NotifyWeeklyReset, "Legacy settings compatibility or notification defaults failed.");
        // Each theme is saved and reloaded from the same file, which proves the value round-trips
        // and the other settings survive the rewrite.
        foreach (var theme in Enum.GetValues<ThemeMode>()) {
            (loaded with { Theme = theme }).Save(path);
            var persisted = AppSettings.Load(out recovered, path);
            Assert(recovered is null && persisted.Theme == theme && persisted.RefreshIntervalSeconds == 120,
                "Theme settings did not persist.");
        }
        // All four on/off combinations of the two notification flags are round-tripped.
        foreach (var fiveHour in new[] { false, true }) {
            foreach (var weekly in new[] { false, true }) {
                (loaded with {
                    NotifyFiveHourReset = fiveHour,
                    NotifyWeeklyReset = weekly,
                }).Save(path);
                var persisted = AppSettings.Load(out recovered, path);
                Assert(recovered is null && persisted.NotifyFiveHourReset == fiveHour
                    && persisted.NotifyWeeklyReset == weekly,
                    "Individual notification settings did not persist.");
            }
        }
        // A non-boolean value must fall back to the ON default and set recovered, which is
        // non-null whenever loading had to correct the file.
        File.WriteAllText(path, "{\"NotifyFiveHourReset\":\"invalid\"}");
        Assert(AppSettings.Load(out recovered, path).NotifyFiveHourReset
            && recovered is not null, "Invalid notification setting was not rejected.");
        // A well-formed GUID string and a profile path must both be written and read back
        // unchanged.
        const string organizationId = "11111111-1111-4111-8111-111111111111";
        (loaded with {
            OrganizationId = organizationId,
            ClaudeProfileDirectory = @"C:\Synthetic\Claude",
        }).Save(path);
        var scoped = AppSettings.Load(out recovered, path);
        Assert(recovered is null && scoped.OrganizationId == organizationId &&
            scoped.ClaudeProfileDirectory == @"C:\Synthetic\Claude",
            "Organization/profile settings were not preserved.");
        // A malformed organization id must load as an empty string and be reported through
        // recovered.
        File.WriteAllText(path, "{\"OrganizationId\":\"invalid\"}");
        Assert(AppSettings.Load(out recovered, path).OrganizationId == ""
            && recovered is not null, "Invalid organization setting was accepted.");
        // The file on disk now holds the organization settings, while the form is built from
        // loaded, whose notification flags are both ON.
        using (var settings = new SettingsForm(loaded, path)) {
            settings.Show();
            var fiveHour = Descendants(settings).OfType<CheckBox>()
                .Single(control => control.Name == "NotifyFiveHourReset");
            var weekly = Descendants(settings).OfType<CheckBox>()
                .Single(control => control.Name == "NotifyWeeklyReset");
            Assert(fiveHour.Checked && weekly.Checked,
                "Notification checkbox defaults are not ON.");
            fiveHour.Checked = false;
            weekly.Checked = true;
            // Clicking Save must close the form with DialogResult.OK and write the changed flags
            // to path without touching the interval.
            Descendants(settings).OfType<Button>()
                .Single(button => button.Name == "SaveSettings").PerformClick();
            var persisted = AppSettings.Load(out recovered, path);
            Assert(settings.DialogResult == DialogResult.OK && recovered is null
                && !persisted.NotifyFiveHourReset && persisted.NotifyWeeklyReset
                && persisted.RefreshIntervalSeconds == 120,
                "Settings form did not save individual notification choices.");
        }
        // The file now has weekly ON; Cancel after unchecking it must leave it ON.
        using (var settings = new SettingsForm(loaded, path)) {
            settings.Show();
            Descendants(settings).OfType<CheckBox>()
                .Single(control => control.Name == "NotifyWeeklyReset").Checked = false;
            Descendants(settings).OfType<Button>()
                .Single(button => button.DialogResult == DialogResult.Cancel).PerformClick();
            Assert(AppSettings.Load(out _, path).NotifyWeeklyReset,
                "Cancel saved an edited notification choice.");
        }
    }

    private static void Assert(bool condition, string message) {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The report is built for today and returned by the form's loader delegate, so both rendering
    /// and reloading use the same demo data.
    /// </summary>
    private static void CheckUsageRendering(string outputDirectory) {
        var report = UsageForm.DemoReport(DateOnly.FromDateTime(DateTime.Now));
        using var usage = new UsageForm(_ => report, ThemeMode.Light, true, false);
        usage.ShowReport(report);
        RenderForm(usage, Path.Combine(outputDirectory, "usage.png"));
        // The charts are found once here, and the later metric check reads these same instances
        // after the button click.
        var charts = Descendants(usage).OfType<UsageChart>().ToList();
        Assert(charts.Count == 2 && charts.All(chart => chart.Data.Count > 0),
            "Usage charts have no data.");
        // Equal offsets show that the two charts scroll as one.
        Assert(charts[0].Offset == charts[1].Offset,
            "Usage charts are not scrolled together.");
        usage.SetTheme(ThemeMode.Dark);
        RenderForm(usage, Path.Combine(outputDirectory, "usage-dark.png"));
        // The button is clicked inside the callback so the capture shows the message-count chart.
        RenderForm(usage, Path.Combine(outputDirectory, "usage-dark-messages.png"),
            form => Descendants(form).OfType<Button>()
                .Single(button => button.Text == "メッセージ数").PerformClick());
        // The daily chart must now hold a single series named after the clicked metric.
        Assert(charts[0].Data is [{ Name: "メッセージ数" }],
            "Metric selection did not switch the daily chart.");
    }

    /// <summary>
    /// Walks the control tree depth first, yielding each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control) {
        foreach (Control child in control.Controls) {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Mono's DrawToBitmap paints only the control itself, so there each child is painted over its
    /// parent at its place on the form, the frontmost last.
    /// </summary>
    private static void DrawChildren(Form form, Control parent, Bitmap bitmap) {
        // Controls lists the frontmost child first, so reversing paints from back to front and
        // lets the frontmost child cover the others.
        foreach (var child in parent.Controls.Cast<Control>().Where(child => child.Visible).Reverse()) {
            // The child's position is converted to screen coordinates and then made relative to
            // the form's outer corner, which is the same origin form.DrawToBitmap uses.
            child.DrawToBitmap(bitmap, new Rectangle(parent.PointToScreen(child.Location) - (Size)form.Location, child.Size));
            DrawChildren(form, child, bitmap);
        }
    }

    /// <summary>
    /// Shows the form, runs the optional preparation, draws it to a PNG at path and hides it again,
    /// so one form can be captured in several states.
    /// </summary>
    private static void RenderForm(Form form, string path,
        Action<Form>? prepare = null) {
        // Update forces pending paints to finish so that changes made by prepare appear in the
        // capture.
        form.Show(); prepare?.Invoke(form); form.Update();
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
        // The Mono.Runtime type only resolves under Mono, the one case where the children are
        // painted separately.
        if (Type.GetType("Mono.Runtime") is not null) DrawChildren(form, form, bitmap);
        bitmap.Save(path, ImageFormat.Png);
        // Hiding keeps the form alive for further states; callers dispose it through their using
        // declarations.
        form.Hide();
    }
}
