/*
 * The look and boss role of an enemy: plain, or one the boss throws or mashes (Delayed), each in
 * its plain and its fever form.
 */
namespace CloneDash.Game.Entities;

public enum EntityVariant
{
	Normal,
	Perfect,
	Fever,
	Super,
	Delayed,
	DelayedSuper,
}
