/*
 * Drives a helper character that fades in on every top or low attack. If that pathway is already
 * held, it plays a block loop and holds instead of attacking. Update runs a per-state countdown:
 * at rest it fades out when StateTimer reaches zero, attacking returns to rest, and the hold
 * states release with an attack once neither pathway is held. Animation is set only through
 * PlayAnimation, and AnimationVersion rises on every call, so replaying the same name still yields
 * a new version.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Compatibility.Unity;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelAssist : UnbeatableWhiteLabelCharacter
{
	private const float FADE_IN_TIME = 0.150f;
	private const float FADE_OUT_TIME = 0.300f;

	/// <summary>
	/// Count of attacks played, whose parity picks the animation; Reset zeroes it.
	/// </summary>
	private int attackVariation;

	public string Animation { get; private set; }

	public int AnimationVersion { get; private set; }

	public void LowAttack()
	{
		FadeTo(1.0f, FADE_IN_TIME);

		if (HeldLow)
		{
			PlayAnimation("QuaverCombatAirBlockLoop");
			Hold(UnbeatableWhiteLabelPathways.Low, false);
		}
		else
		{
			PlayAttack();
			Attack();
		}
	}

	public override void Reset(float alpha)
	{
		base.Reset(alpha);

		attackVariation = 0;
		Animation = null;
		AnimationVersion = 0;
	}

	public void TopAttack()
	{
		FadeTo(1.0f, FADE_IN_TIME);

		if (HeldTop)
		{
			PlayAnimation("QuaverCombatAirBlockLoop");
			Hold(UnbeatableWhiteLabelPathways.Top, false);
		}
		else
		{
			PlayAttack();
			Jump();
		}
	}

	public void Update(float deltaTime)
	{
		switch (State)
		{
			case UnbeatableWhiteLabelPlayerState.AtRest:
			{
				if (SideChanged)
				{
					MoveToRest(0.020f);
					SideChanged = false;
				}

				// A negative timer is skipped; otherwise it counts down, and the frame it reaches
				// zero or below moves to rest and fades out, e.g. 0.3 with 0.016 steps fires on
				// the nineteenth frame.
				if (StateTimer < 0)
					break;

				StateTimer -= deltaTime;

				if (StateTimer > 0)
					break;

				MoveToRest(0.03f);
				FadeTo(0, FADE_OUT_TIME);
				break;
			}

			case UnbeatableWhiteLabelPlayerState.Airborne:
			case UnbeatableWhiteLabelPlayerState.AttackingWide:
			{
				UpdateFalling(deltaTime);
				break;
			}

			case UnbeatableWhiteLabelPlayerState.Attacking:
			{
				// Only a positive timer counts down; crossing zero hands over to AtRest with
				// FADE_OUT_TIME.
				if (StateTimer <= 0)
					break;

				StateTimer -= deltaTime;

				if (StateTimer > 0)
					break;

				SetState(UnbeatableWhiteLabelPlayerState.AtRest, FADE_OUT_TIME);
				break;
			}

			case UnbeatableWhiteLabelPlayerState.HoldingTop:
			{
				if (HeldTop || HeldLow)
					break;

				// Releasing a top hold drops the character as airborne with a starting FallSpeed
				// of 5 while it fades out.
				PlayAttack();
				SetState(UnbeatableWhiteLabelPlayerState.Airborne, 0.0f);
				FallSpeed = 5.0f;
				FadeTo(0, FADE_OUT_TIME);
				break;
			}

			case UnbeatableWhiteLabelPlayerState.HoldingLow:
			{
				if (HeldLow || HeldTop)
					break;

				PlayAttack();
				SetState(UnbeatableWhiteLabelPlayerState.AtRest, FADE_OUT_TIME);
				break;
			}
		}
	}

	private void PlayAnimation(string animation)
	{
		Animation = animation;
		AnimationVersion++;
	}

	private void PlayAttack()
	{
		// Even counts play Attack01 and odd counts play Attack02, so consecutive attacks
		// alternate.
		PlayAnimation(attackVariation % 2 == 0 ? "QuaverCombatAttack01" : "QuaverCombatAttack02");
		attackVariation++;
	}
}
