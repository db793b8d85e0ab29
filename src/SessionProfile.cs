namespace GameloopFix;

public record RamChoice(int Mb)
{
    /// <summary>
    /// 1536 MB shows as "1.5 GB (1,536 MB)".
    /// </summary>
    public override string ToString()=>$"{Mb/1024d:0.#} GB ({Mb:N0} MB)";
}

/// <summary>
/// One display profile of the hardware picker. Tier is shown in upper case beside "INSTALLED" and
/// "PREPARED"; Note never repeats the resolution because tooltips append it.
/// </summary>
public sealed record HardwareProfileDef(string Key,string Title,string Resolution,string Tier,string Note);

public record AliasingChoice(int Value,string Label)
{
    public override string ToString()=>Label;
}
