/*
 * What a gamemode's rules do when one of its notes is killed, rewards or punishes the player, or
 * deals damage.
 */
namespace CloneDash.Common.Game;

public interface INoteRules<T>
{
	bool CanAffectPlayer(T note);
	void Damage(T note);
	void Kill(T note);
	void Punish(T note);
	void Reward(T note);
}
