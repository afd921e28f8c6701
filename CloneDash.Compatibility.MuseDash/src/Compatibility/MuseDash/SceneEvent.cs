/*
 * Holds one scene event as a uid, a time and a string value.
 */
namespace CloneDash.Compatibility.MuseDash;

public class SceneEvent
{
    public string uid;
    public decimal time;
    public string value;
}
