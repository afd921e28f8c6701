/*
 * Stand-in for the engine: what model parts with a name share.
 */
namespace Nucleus.Models.Runtime;

public interface IModel4Nameable
{
	string Name { get; set; }
}
