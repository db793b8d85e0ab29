/*
 * Applies the chosen hardware profile to a freshly loaded GameLoop configuration and saves it, and
 * builds small display pieces for DNS results. The profile path loads the configuration into a new
 * Settings, checks that the four numeric fields can be edited, copies CPU, RAM and resolution into
 * it, validates it, then hands it to SaveStudioCore.
 */
namespace GameloopFix
{
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public sealed partial class MainWindow : Window
    {
        private async void ApplySelectedHardwareProfile()
        {
            // The method is async void, so this catch routes every failure, including from the
            // awaited save, to Fail instead of letting it escape to the caller.
            try
            {
                // An unknown or stale stored key falls back to the first profile.
                HardwareProfileDef profile = SessionHardwareProfiles.FirstOrDefault(
                    p => p.Key == sessionPreferences.HardwareProfile) ?? SessionHardwareProfiles[0];
                SessionHardwareOptions hardware = HardwareOptions(profile);
                Settings prepared = new Settings();
                // The current target is passed only if it is still listed; otherwise null is
                // passed.
                if (!GameLoopConfig.Load(prepared,
                    GameLoopConfig.Targets().Contains(settings.Target) ? settings.Target : null))
                    throw new IOException("No supported installed GameLoop configuration was found.");
                string[] requiredNumbers = { "VMCpuCount", "VMMemorySizeInMB", "VMResWidth", "VMResHeight" };
                if (!requiredNumbers.All(name => GameLoopConfig.CanEditNumber(prepared, name)))
                    throw new IOException(
                        "This GameLoop configuration does not support the CPU, RAM and resolution values required by a hardware profile.");
                prepared.Cpu = hardware.Cpu;
                prepared.Ram = hardware.Ram;
                prepared.Resolution = profile.Resolution;
                prepared.MarkEdited(requiredNumbers);
                Engine.Validate(prepared);
                await SaveStudioCore("studio", prepared);
            }
            catch (Exception ex) { Fail(ex); }
        }

        private static string DnsValue(double? value)
        {
            // One decimal place, so 12.34 shows as "12.3 ms", while null shows a dash.
            return value == null ? "—" : $"{value.Value:F1} ms";
        }

        private static Border ProviderMark(DnsProvider provider)
        {
            Border border = new Border
            {
                Width = 27,
                Height = 27,
                CornerRadius = new CornerRadius(7),
                Background = Brush(provider.Color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            // A bold white symbol is centred inside the 27 by 27 rounded square coloured for the
            // provider.
            TextBlock symbol = T(provider.Symbol, 16, "#FFFFFF");
            symbol.FontWeight = FontWeights.Bold;
            symbol.TextAlignment = TextAlignment.Center;
            symbol.VerticalAlignment = VerticalAlignment.Center;
            symbol.Margin = new Thickness(0);
            border.Child = symbol;
            return border;
        }
    }
}
