/// <summary>
/// Abstract base; each subclass decides how CreateResult builds a new DiagnosticFrame.
/// </summary>
internal abstract class ResultFactory
{
    public abstract DiagnosticFrame CreateResult();
}
