/*
 * Lets callers read a song source's parent and root states, which subclasses assign.
 */
namespace CloneDash.Charts;

public abstract class BaseSongSource
{
    protected ISongSourceState? Root;
    protected ISongSourceState? Parent;

    public ISongSourceState? GetRootSource() => Root;

    public ISongSourceState? GetParentSource() => Parent;
}
