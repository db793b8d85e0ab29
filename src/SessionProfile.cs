namespace GameloopFix;

public record RamChoice(int Mb)
{
    /// <summary>
    /// 1536 MB shows as "1.5 GB (1,536 MB)".
    /// </summary>
    public override string ToString()=>$"{Mb/1024d:0.#} GB ({Mb:N0} MB)";
}

public record AliasingChoice(int Value,string Label)
{
    public override string ToString()=>Label;
}
