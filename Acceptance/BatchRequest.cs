namespace Acceptance;

/// <summary>
/// The outcome of one export step as the step runner reports it: how the connection ended, the
/// reason name, the target and destination label, whether it ran, its mode, the pages it wrote,
/// the filter kind and a tag.
/// </summary>
internal sealed record BatchRequest
{
    private readonly ExportResultKind connection;
    private readonly string? name;
    private readonly FlushKind target;
    private readonly string? label;
    private readonly bool isEnabled;
    private readonly StageKind mode;
    private readonly StepState filter;
    private readonly string? tag;

    internal BatchRequest(
        ExportResultKind connection,
        string? name,
        FlushKind target,
        string? label,
        bool isEnabled,
        StageKind mode,
        IReadOnlyList<PageLayout> batches,
        StepState filter,
        string? tag)
    {
        this.connection = connection;
        this.name = name;
        this.target = target;
        this.label = label;
        this.isEnabled = isEnabled;
        this.mode = mode;
        Batches = batches;
        this.filter = filter;
        this.tag = tag;
    }

    internal IReadOnlyList<PageLayout> Batches { get; init; }

    internal ExportResultKind GetConnection() => connection;

    internal string? GetName() => name;

    internal FlushKind GetTarget() => target;

    internal string? GetLabel() => label;

    internal bool GetIsEnabled() => isEnabled;

    internal StageKind GetMode() => mode;

    internal StepState GetFilter() => filter;

    internal string? GetTag() => tag;
}
