/*
 * Builds the hardware page from the detection result held in `rig`, a list of named sections whose
 * entries are newline-separated lines made of "·"-separated parts. `MyRig` first draws a header
 * with refresh, copy and export buttons. While `rig` is null it shows a placeholder and queues one
 * detection pass. Once `rig` is set it chooses a layout from the window width. Each known section
 * is then parsed into model lines, rows, notices and expanders through the shared `Rig*` helpers.
 * Sections that no known block claimed are listed as plain notices at the end.
 */
using System.Linq;

namespace GameloopFix
{
public sealed partial class MainWindow
{
    /// <summary>
    /// `rigColumns` holds the three stacked columns of the narrow layouts. The
    /// `rigFirst`/`rigSecond`/`rigThird` grids and the two extra panels exist only in the wide
    /// reference layout. `rigHandled` collects section names so the final pass can tell which
    /// sections were already shown.
    /// </summary>
    private System.Windows.Controls.StackPanel[] rigColumns; private bool rigReferenceLayout; private System.Windows.Controls.Grid rigFirst, rigSecond, rigThird; private System.Windows.Controls.StackPanel rigCenterBottom, rigExtras; private string rigProcessorBrand; private System.Collections.Generic.HashSet<string> rigHandled;
    /// <summary>
    /// Returns a non-interactive picture sized to `width`×`height`. "AMD" crops a region of the
    /// shared reference picture, and "Intel" crops a bundled PNG. Any other brand gets a drawn
    /// chip: a gradient frame, an inner panel and a centred "CPU"/"PROCESSOR" badge.
    /// </summary>
    private static System.Windows.FrameworkElement RigProcessorPicture(string brand, double width, double height)
    {
        if (brand == "AMD")
        {
            return new System.Windows.Shapes.Rectangle { Width=width, Height=height, Fill=RigReferencePicture(new System.Windows.Rect(253,260,90,98)), IsHitTestVisible=false };
        }
        if (brand == "Intel")
        {
            // The `Viewbox` is in absolute pixels of the source image, so only that rectangle of
            // the asset is drawn, scaled uniformly into the shape.
            var intel=new System.Windows.Shapes.Rectangle { Width=width, Height=height, Fill=new System.Windows.Media.ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/Assets/Intel-processor-reference-style.png"))){Viewbox=new System.Windows.Rect(175,150,890,1000),ViewboxUnits=System.Windows.Media.BrushMappingMode.Absolute,Stretch=System.Windows.Media.Stretch.Uniform}, IsHitTestVisible=false };
            // The picture is a plain shape, so it is given an automation name for screen readers.
            System.Windows.Automation.AutomationProperties.SetName(intel,"Intel processor art");return intel;
        }
        var foundation=new System.Windows.Controls.Grid { Width=width, Height=height, IsHitTestVisible=false }; string accent = brand=="Intel" ? "#248DC4" : "#687A84";
        foundation.Children.Add(new System.Windows.Controls.Border { CornerRadius=new System.Windows.CornerRadius(5), BorderThickness=new System.Windows.Thickness(2), BorderBrush=Brush(accent), Background=new System.Windows.Media.LinearGradientBrush(Brush("#293440").Color, Brush("#080F16").Color,45) });
        foundation.Children.Add(new System.Windows.Controls.Border { Margin=new System.Windows.Thickness(7), CornerRadius=new System.Windows.CornerRadius(2), BorderThickness=new System.Windows.Thickness(1), BorderBrush=Brush("#8396A1"), Background=Brush("#111D27") });
        var badge=new System.Windows.Controls.StackPanel { VerticalAlignment=System.Windows.VerticalAlignment.Center, HorizontalAlignment=System.Windows.HorizontalAlignment.Center };
        badge.Children.Add(new System.Windows.Controls.TextBlock { Text=brand=="Intel"?"intel":"CPU", FontFamily=new System.Windows.Media.FontFamily("Segoe UI"), FontWeight=System.Windows.FontWeights.Bold, FontSize=brand=="Intel"?21:19, Foreground=Brush(brand=="Intel"?"#77C9F7":"#D7E1E7"), HorizontalAlignment=System.Windows.HorizontalAlignment.Center });
        badge.Children.Add(new System.Windows.Controls.TextBlock { Text="PROCESSOR", FontSize=6, Foreground=Brush("#B7C5CD"), HorizontalAlignment=System.Windows.HorizontalAlignment.Center });
        foundation.Children.Add(badge); return foundation;
    }

    /// <summary>
    /// Rebuilds the page contents into `body` on every call. Any layout fields from a previous
    /// build are replaced, so it can run again after detection finishes or the window is resized.
    /// </summary>
    private void MyRig()
    {
        body.Margin=new System.Windows.Thickness(0,5,0,0);
        var header=new System.Windows.Controls.Grid { Height=63 };
        // Header columns: a fixed 215px title area, a star column for the status text, and an
        // auto-sized column for the buttons.
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new System.Windows.GridLength(215) });
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=System.Windows.GridLength.Auto });
        var left=new System.Windows.Controls.StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, VerticalAlignment=System.Windows.VerticalAlignment.Center };
        left.Children.Add(Icon("monitor", 32, "#FF1A40", false)); var title=T("Your hardware",16,"#ECECEF"); title.FontWeight=System.Windows.FontWeights.Bold; title.Margin=new System.Windows.Thickness(12,4,0,0); left.Children.Add(title); header.Children.Add(left);
        var buttons=new System.Windows.Controls.StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment=System.Windows.HorizontalAlignment.Right };
        System.Windows.Controls.DockPanel.SetDock(buttons,System.Windows.Controls.Dock.Right);
        // Refresh cancels any running detection and clears `rig` before calling `DetectRig`.
        // Setting `rigAutoQueued` first keeps the null-`rig` branch below from queuing a second
        // pass when the page is redrawn.
        header.Children.Add(buttons); buttons.Children.Add(B("Refresh Specs",() => { if(rigCancel!=null)rigCancel.Cancel(); rig=null; rigAutoQueued=true; DetectRig(); })); buttons.Children.Add(B("Copy Specs",CopySpecs)); buttons.Children.Add(B("Export Specs",ExportSpecs));
        foreach(System.Windows.Controls.Button b in buttons.Children){b.Margin=new System.Windows.Thickness(5,0,0,0);b.Padding=new System.Windows.Thickness(12,7,12,7);b.Height=35;}
        Accent((System.Windows.Controls.Button)buttons.Children[0]);
        System.Windows.Controls.Grid.SetColumn(buttons,2);
        var status=new System.Windows.Controls.StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, VerticalAlignment=System.Windows.VerticalAlignment.Center };
        // The badge text and colour depend only on whether `rig` is null at build time.
        var badge=T(rig==null?"◌  DETECTING HARDWARE":"●  AUTO DETECTED",10,rig==null?"#9CB0BC":"#7BE4BB");badge.FontWeight=System.Windows.FontWeights.SemiBold;badge.Margin=new System.Windows.Thickness(0);status.Children.Add(badge);
        var detail=T("Compact independent columns · actual detected components",10,"#91A5B1");detail.Margin=new System.Windows.Thickness(8,0,0,0);detail.VerticalAlignment=System.Windows.VerticalAlignment.Center;status.Children.Add(detail);System.Windows.Controls.Grid.SetColumn(status,1);header.Children.Add(status);
        body.Children.Add(GameLoopReferenceSurface(header,new System.Windows.Thickness(11,7,11,7),new System.Windows.Thickness(0,-10,0,15),true));
        // Without data the page stops after the placeholder. Detection is queued through the
        // dispatcher only when none is running (`rigCancel` null) and none was already queued, so
        // repeated redraws start it once.
        if(rig==null){body.Children.Add(T("Detecting your hardware automatically…",13,"#B8C8D1"));if(rigCancel==null&&!rigAutoQueued){rigAutoQueued=true;Dispatcher.BeginInvoke(new System.Action(()=>DetectRig()));}return;}
        // Column count comes from the width. For example, 1600 gives 3 columns and the reference
        // layout, 1200 gives 2, and 900 gives 1. `ActualWidth` is 0 before the first layout pass,
        // so the requested `Width` is used instead.
        var grid=new System.Windows.Controls.Grid(); rigColumns=new System.Windows.Controls.StackPanel[3]; double width=ActualWidth>0?ActualWidth:Width; int columns=width>=1500?3:width>=1000?2:1; rigReferenceLayout=width>=1500;
        // Cleared so a narrow rebuild does not keep grids left over from an earlier wide build.
        rigFirst=null;rigSecond=null;rigThird=null;rigCenterBottom=null;rigExtras=null;
        if(rigReferenceLayout)
        {
            rigFirst=new System.Windows.Controls.Grid{Margin=new System.Windows.Thickness(0,0,0,13)};
            // The first reference row splits its width 30:22:22:26. The later rows use three equal
            // columns.
            foreach(double star in new double[]{30,22,22,26})rigFirst.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(star,System.Windows.GridUnitType.Star)});
            body.Children.Add(rigFirst);
            rigSecond=new System.Windows.Controls.Grid{Margin=new System.Windows.Thickness(0,0,0,13)};
            for(int i=0;i<3;i++)rigSecond.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
            body.Children.Add(rigSecond);
            rigThird=new System.Windows.Controls.Grid();
            for(int i=0;i<3;i++)rigThird.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
            body.Children.Add(rigThird);
            // `rigCenterBottom` sits in the middle column of the third row. `rigExtras` is a
            // full-width panel after all three rows.
            rigCenterBottom=new System.Windows.Controls.StackPanel();System.Windows.Controls.Grid.SetColumn(rigCenterBottom,1);rigThird.Children.Add(rigCenterBottom);
            rigExtras=new System.Windows.Controls.StackPanel();body.Children.Add(rigExtras);
        }
        else
        {
            for(int i=0;i<columns;i++)grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star) });
            // Rows are the ceiling of 3/`columns`. With 2 columns, rows=(3+1)/2=2: positions 0 and
            // 1 fill row 0, and position 2 goes to row 1, column 0.
            int rows=(3+columns-1)/columns;for(int n=0;n<rows;n++)grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height=System.Windows.GridLength.Auto });
            for(int position=0;position<3;position++)
            {
                // Every column except the last in its row gets a 15px right gap.
                rigColumns[position]=new System.Windows.Controls.StackPanel { Margin=new System.Windows.Thickness(0,0,position%columns<columns-1?15:0,0) };
                System.Windows.Controls.Grid.SetColumn(rigColumns[position],position%columns);
                System.Windows.Controls.Grid.SetRow(rigColumns[position],position/columns);
                grid.Children.Add(rigColumns[position]);
            }
            body.Children.Add(grid);
        }
        rigProcessorBrand=RigProcessorBrand(Rig("CPU"));
        // Ordinal comparison, so section names must match exactly, including case.
        rigHandled=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var processor=RigSectionFor(0,"Processor","chip","CPU");
        // For each CPU entry the first line is the model. Cores and threads are merged into one
        // row, with "Unknown" standing in for whichever value is missing. The row is skipped when
        // both are missing.
        foreach(var cpu in Rig("CPU")){var lines=RigLines(cpu);if(lines.Length==0)continue;RigModel(processor,lines[0]);var cores=RigValue(cpu,"Physical cores");var threads=RigValue(cpu,"Logical threads");if(cores!=null||threads!=null)RigRow(processor,"Physical cores / threads",(cores??"Unknown")+" / "+(threads??"Unknown"));var virtualization=new System.Collections.Generic.List<string>();
            // Cores and threads parts are skipped because they are already shown in the merged
            // row. Virtualization-extension parts are held back for an expander, and every other
            // part becomes a labelled line.
            foreach(var line in RigLines(cpu).Skip(1)){foreach(var part in RigParts(line)){if(part.StartsWith("Physical cores:",System.StringComparison.Ordinal)||part.StartsWith("Logical threads:",System.StringComparison.Ordinal))continue;if(part.StartsWith("Virtualization extensions:",System.StringComparison.Ordinal))virtualization.Add(part);else RigLabeled(processor,part,false);}}
            if(virtualization.Count>0)RigExpander(processor,"Virtualization details",virtualization);}
        var memory=RigSectionFor(0,"Memory modules","ram","Memory modules","Memory slots");
        // Tightens the spacing below the section's first child.
        memory.Children[0].SetValue(System.Windows.FrameworkElement.MarginProperty,new System.Windows.Thickness(0,0,0,2));
        // `slots` is the first "Slots exposed by firmware" value found across the slot entries, or
        // null if none has it.
        var memoryLines=Rig("Memory modules"); string total=RigMemoryTotal(memoryLines); var slots=Rig("Memory slots").Select(x=>RigValue(x,"Slots exposed by firmware")).FirstOrDefault(x=>x!=null);
        // Module details are shown only when the first module entry is a real reading, not one
        // starting "Unavailable" or "Unknown".
        bool exactMemory=memoryLines.Length>0 && !memoryLines[0].StartsWith("Unavailable",System.StringComparison.Ordinal) && !memoryLines[0].StartsWith("Unknown",System.StringComparison.Ordinal);
        // Example: two module entries with `slots` "4" give "2 / 4 slots populated". A missing
        // slot count prints "Unknown" instead.
        RigRow(memory,total,exactMemory ? memoryLines.Length.ToString()+" / "+(slots??"Unknown")+" slots populated" : "Slots unknown");
        for(int m=0;m<memoryLines.Length;m++){var lines=RigLines(memoryLines[m]);if(lines.Length==0)continue;
            // When the data is not exact, each raw entry is shown as a notice instead of a module
            // card.
            if(!exactMemory){RigNotice(memory,memoryLines[m]);continue;}
            // Capacity is the first part ending " GB", and type is the first part starting "DDR"
            // or "LPDDR". A fixed fallback text is used when a part is absent.
            var parts=RigParts(lines[0]);var capacity=parts.FirstOrDefault(x=>x.EndsWith(" GB",System.StringComparison.Ordinal))??"Capacity unknown";var type=parts.FirstOrDefault(x=>x.StartsWith("DDR",System.StringComparison.Ordinal)||x.StartsWith("LPDDR",System.StringComparison.Ordinal))??"Type unknown";
            // The form factor is the first part of the third line when there is one. Cards are
            // numbered from 1 by their position in the list.
            var details=new System.Windows.Controls.StackPanel();var dimm=T("DIMM "+(m+1)+"  ·  "+capacity+" "+type,10,"#ECECEF");dimm.FontWeight=System.Windows.FontWeights.SemiBold;dimm.Margin=new System.Windows.Thickness(0,0,0,1);details.Children.Add(dimm);var rate=RigValue(memoryLines[m],"Configured data rate")??"Unknown";var form=lines.Length>2?RigParts(lines[2])[0]:"Unknown";var datarate=T("Configured "+rate+"  ·  "+form,9,"#91A8B5");datarate.Margin=new System.Windows.Thickness(0);details.Children.Add(datarate);
            var row=new System.Windows.Controls.DockPanel();var chip=Icon("ram",22,"#CCD8E0",false);chip.Margin=new System.Windows.Thickness(7,0,19,0);System.Windows.Controls.DockPanel.SetDock(chip,System.Windows.Controls.Dock.Left);row.Children.Add(chip);
            // The tooltip carries the full raw entry, so details left off the card are still
            // reachable.
            row.Children.Add(details);memory.Children.Add(new System.Windows.Controls.Border{Child=row,Background=Brush("#0B151C"),BorderBrush=Brush("#2A3B45"),BorderThickness=new System.Windows.Thickness(1),CornerRadius=new System.Windows.CornerRadius(6),Padding=new System.Windows.Thickness(7,3,7,3),Margin=new System.Windows.Thickness(0,0,0,2),ToolTip=memoryLines[m]});}
        RigExpander(memory,"Module details & firmware limits",memoryLines.Concat(Rig("Memory slots")));
        var graphics=RigSectionFor(1,"Graphics card","gpu","GPU adapters","Dedicated GPU memory");
        foreach(var gpu in Rig("GPU adapters")){var lines=RigLines(gpu);if(lines.Length==0)continue;RigModel(graphics,lines[0]);
            // VRAM lines are left out here and collected into the source-details expander below.
            foreach(var line in lines.Skip(1))if(!line.StartsWith("VRAM:",System.StringComparison.Ordinal))RigLabeled(graphics,line,false);
        }
        // An entry with several parts shows its last part as the dedicated memory value. A
        // single-part entry is shown whole as a notice.
        foreach(var item in Rig("Dedicated GPU memory")){var parts=RigParts(item);if(parts.Length>1)RigRow(graphics,"Dedicated memory",parts[parts.Length-1]);else RigNotice(graphics,item);}
        RigExpander(graphics,"Dedicated GPU memory · source details",Rig("Dedicated GPU memory").Concat(Rig("GPU adapters").SelectMany(x=>RigLines(x).Where(y=>y.StartsWith("VRAM:",System.StringComparison.Ordinal)))));
        var board=RigSectionFor(1,"Motherboard & BIOS","chip","Motherboard","BIOS");var boardExtra=new System.Collections.Generic.List<string>();
        // The first line is read as vendor, then model. The model row is added before the vendor
        // row. Any further lines go to the details expander, which is only added when there is at
        // least one.
        foreach(var value in Rig("Motherboard")){var lines=RigLines(value);if(lines.Length==0)continue;var parts=RigParts(lines[0]);if(parts.Length>1){RigRow(board,"Motherboard",parts[1]);RigRow(board,"Vendor",parts[0]);}else RigNotice(board,lines[0]);boardExtra.AddRange(lines.Skip(1));}
        foreach(var bios in Rig("BIOS")){var lines=RigLines(bios);if(lines.Length==0)continue;RigRow(board,"BIOS",lines[0]);boardExtra.AddRange(lines.Skip(1));}
        if(boardExtra.Count>0)RigExpander(board,"Motherboard & BIOS details",boardExtra);
        var firmware=RigSectionFor(1,"Firmware & security","shield","Security & firmware","Virtualization runtime");
        // Entries starting "Unknown is not" are shown whole as a notice. Otherwise each part is
        // labelled, passing true for firmware mode, Secure Boot and "Enabled:" parts. Every
        // virtualization-runtime part below also gets true.
        foreach(var value in Rig("Security & firmware")){if(value.StartsWith("Unknown is not",System.StringComparison.Ordinal)){RigNotice(firmware,value);continue;}foreach(var part in RigParts(value))RigLabeled(firmware,part,part.StartsWith("Firmware mode:",System.StringComparison.Ordinal)||part.StartsWith("Secure Boot:",System.StringComparison.Ordinal)||part.StartsWith("Enabled:",System.StringComparison.Ordinal));}
        foreach(var value in Rig("Virtualization runtime"))foreach(var part in RigParts(value))RigLabeled(firmware,part,true);
        var storage=RigSectionFor(2,"Storage devices","disk","Storage devices","Volumes");
        // The first line's first and last parts feed the storage row, and the second line (or "")
        // is its third argument. Lines from the third on become notices. An entry with one part on
        // its first line is shown whole as a notice.
        foreach(var disk in Rig("Storage devices")){var lines=RigLines(disk);if(lines.Length==0)continue;var parts=RigParts(lines[0]);if(parts.Length>1){RigStorageRow(storage,parts[0],parts[parts.Length-1],lines.Skip(1).FirstOrDefault()??"");for(int i=2;i<lines.Length;i++)RigNotice(storage,lines[i]);}else RigNotice(storage,disk);}
        RigExpander(storage,"Volumes",Rig("Volumes"));
        // Only applies when the last child of the storage panel is an expander.
        if(storage.Children[storage.Children.Count-1] is System.Windows.Controls.Expander lastVolumes)lastVolumes.Margin=new System.Windows.Thickness(0,1,0,1);
        var displays=RigSectionFor(2,"Attached displays","monitor","Attached displays");
        // A display entry with two or more lines uses line one as the label and the last part of
        // line two as the value. The first part of line two is passed as the secondary text. A
        // one-line entry shows "—".
        foreach(var value in Rig("Attached displays")){var lines=RigLines(value);if(lines.Length==0)continue;if(lines.Length>1){var parts=RigParts(lines[1]);RigRow(displays,lines[0],parts.Length>1?parts[parts.Length-1]:"Unknown",parts[0],false,"monitor");}else RigRow(displays,value,"—",null,false,"monitor");}
        var others=RigSectionFor(2,"Windows & devices","file","Windows","Network adapters","Audio devices","Power");
        foreach(var value in Rig("Windows")){var lines=RigLines(value);if(lines.Length==0)continue;RigModel(others,lines[0]);foreach(var line in lines.Skip(1))RigLabeled(others,line,false);}
        // Network and audio entries appear here as expanders and again in their own sections
        // below.
        RigExpander(others,"Network adapters",Rig("Network adapters"));
        RigExpander(others,"Audio devices",Rig("Audio devices"));
        foreach(var value in Rig("Power"))RigLabeled(others,value,false);
        RigNotice(others,"Serial identifiers excluded from export.");
        var networkHardware=RigSectionFor(0,"Network hardware","net","Network adapters");
        // `RigDetectedCount` turns the entries into a count, or "Unavailable".
        RigRow(networkHardware,"Reported adapters",RigDetectedCount(Rig("Network adapters")));
        foreach(var item in Rig("Network adapters"))
        {
            var lines=RigLines(item);if(lines.Length==0)continue;
            RigModel(networkHardware,lines[0]);
            foreach(var line in lines.Skip(1))foreach(var part in RigParts(line))RigLabeled(networkHardware,part,false);
        }
        var audioHardware=RigSectionFor(1,"Audio hardware","monitor","Audio devices");
        RigRow(audioHardware,"Reported devices",RigDetectedCount(Rig("Audio devices")));
        foreach(var item in Rig("Audio devices"))
        {
            var lines=RigLines(item);if(lines.Length==0)continue;
            RigModel(audioHardware,lines[0]);
            foreach(var line in lines.Skip(1))foreach(var part in RigParts(line))RigLabeled(audioHardware,part,false);
        }
        var inputHardware=RigSectionFor(0,"Input devices","chip","Input devices");
        RigRow(inputHardware,"Reported interfaces",RigDetectedCount(Rig("Input devices")));
        foreach(var item in Rig("Input devices"))
        {
            // Each input entry becomes one row: its first part as the label and its last part as
            // the value, or "Unknown" when there is only one part.
            var parts=RigParts(item);if(parts.Length==0)continue;
            RigRow(inputHardware,parts[0],parts.Length>1?parts[parts.Length-1]:"Unknown");
        }
        RigNotice(inputHardware,"Windows may report one physical keyboard or mouse through several virtual/composite interfaces.");
        var usbHardware=RigSectionFor(1,"USB devices","file","USB devices");
        RigRow(usbHardware,"Reported USB entries",RigDetectedCount(Rig("USB devices")));
        foreach(var item in Rig("USB devices"))
        {
            var parts=RigParts(item);if(parts.Length==0)continue;
            RigModel(usbHardware,parts[0]);
            foreach(var rest in parts.Skip(1))RigLabeled(usbHardware,rest,false);
        }
        RigNotice(usbHardware,"Detected USB class devices; hubs and composite entries may appear separately. Serial identifiers are omitted.");
        // Sections not yet in `rigHandled` are snapshotted first. Each is then shown as its own
        // panel of notices, so new detector sections still appear without a dedicated block.
        foreach(var section in rig.Where(x=>!rigHandled.Contains(x.Name)).ToArray()){var panel=RigSectionFor(2,section.Name,"file",section.Name);foreach(var line in section.Lines)RigNotice(panel,line);}
        body.Children.Add(T("Unavailable data stays Unknown · RAM data rates are MT/s, not physical clock MHz · Read-only hardware information",10,"#8096A3"));
    }
    /// <summary>
    /// Takes the first "&lt;number&gt; GB" match in each module (a dot or comma decimal) and sums
    /// them. For example, "16 GB" and "8,5 GB" give "24.5 GB total", and 16+16 gives "32 GB total".
    /// An empty list, or any module without a match, gives "Capacity unknown".
    /// </summary>
    private static string RigMemoryTotal(System.Collections.Generic.IEnumerable<string> modules)
    {var values=modules.Select(x=>System.Text.RegularExpressions.Regex.Match(x,@"(\d+(?:[.,]\d+)?) GB")).ToArray();if(values.Length==0||!values.All(x=>x.Success))return "Capacity unknown";return values.Sum(x=>double.Parse(x.Groups[1].Value.Replace(',','.'),System.Globalization.CultureInfo.InvariantCulture)).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+" GB total";}
    /// <summary>
    /// Any entry starting "Unavailable" or "Unknown" makes the whole count "Unavailable". Otherwise
    /// the result is the entry count, so an empty list gives "0".
    /// </summary>
    private static string RigDetectedCount(System.Collections.Generic.IEnumerable<string> lines)
    {var items=lines.ToArray();return items.Any(x=>x.StartsWith("Unavailable",System.StringComparison.Ordinal)||x.StartsWith("Unknown",System.StringComparison.Ordinal))?"Unavailable":items.Length.ToString();}
    /// <summary>
    /// `RigLines` splits on newlines and drops blank lines after trimming, so a trailing "\r" is
    /// removed. `RigParts` splits on the wide "  ·  " separator, then on " · ". For example, "A  ·
    /// B · C" gives [A, B, C].
    /// </summary>
    private static string[] RigLines(string text)=>text.Split('\n',System.StringSplitOptions.RemoveEmptyEntries|System.StringSplitOptions.TrimEntries);private static string[] RigParts(string text)=>text.Split("  ·  ",System.StringSplitOptions.RemoveEmptyEntries|System.StringSplitOptions.TrimEntries).SelectMany(x=>x.Split(" · ",System.StringSplitOptions.RemoveEmptyEntries|System.StringSplitOptions.TrimEntries)).ToArray();
}}
