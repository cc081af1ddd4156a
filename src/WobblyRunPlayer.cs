/*
 * Drives the player of a small arcade runner game. It cycles four 32-by-32 frames from the bottom
 * row of the sprite texture. It jumps when the up key is pressed while grounded, and falls under
 * constant gravity until it rests on the level's floor height.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class WobblyRunPlayer : ArcadeMachineEntity
{
	private const float GRAVITY = 400;

	private const float JUMP = 160;

	private ArcadeMachineTextureRegion[] characterSprites;

	private int characterAnimIndex;

	private float characterAnimTime;

	private bool bCanJump;

	private WobblyRunLevel level;

	private Vector2 velocity;

	public WobblyRunPlayer(ArcadeMachineGame game, WobblyRunLevel level, ArcadeMachineTexture texture, Vector2 position) : base(game, position)
	{
		this.level = level;
		// The frames sit side by side at x 0, 32, 64 and 96 in the bottom 32-pixel strip of the
		// texture.
		this.characterSprites = new ArcadeMachineTextureRegion[4]
		{
			new ArcadeMachineTextureRegion(texture, 0, texture.height - 32, 32, 32),
			new ArcadeMachineTextureRegion(texture, 32, texture.height - 32, 32, 32),
			new ArcadeMachineTextureRegion(texture, 64, texture.height - 32, 32, 32),
			new ArcadeMachineTextureRegion(texture, 96, texture.height - 32, 32, 32)
		};
	}

	public override void Render(float deltaTime)
	{
		this.characterAnimTime += deltaTime;
		// The frame advances every 0.2 seconds, so the four-frame loop repeats every 0.8 seconds.
		if (this.characterAnimTime >= 0.2f)
		{
			this.characterAnimTime = 0;
			this.characterAnimIndex++;
		}
		// The modulo keeps the ever-growing animation counter within the four frames.
		game.DrawTextureRegion(this.characterSprites[this.characterAnimIndex % this.characterSprites.Length], (int)base.position.x, (int)base.position.y, Color.yellow, false, false, 0, 0);
	}

	public override void Update(float deltaTime)
	{
		// A jump sets upward speed to 160. With gravity at 400, it peaks after about 0.4 seconds,
		// around 32 units above the floor.
		if (this.bCanJump && game.inputManager.IsKeyPressed(ArcadeMachineInputManager.VK_UI_UP))
		{
			this.velocity.y = JUMP;
			this.bCanJump = false;
		}
		UpdateGravity(deltaTime);
	}

	private void UpdateGravity(float deltaTime)
	{
		float floorY = level.GetFloorPosition();
		Vector2 newPosition = position + velocity * deltaTime;
		// Larger y is higher here, so any position above the floor keeps the player falling.
		if (newPosition.y > floorY)
		{
			velocity.y -= GRAVITY * deltaTime;
			// Only the lower bound matters: falling speed is capped at 400, while upward speed is
			// left as it is.
			velocity.y = Mathf.Clamp(velocity.y, -GRAVITY, velocity.y);
		}
		else
		{
			// Landing snaps the player to the floor, stops vertical motion and allows the next
			// jump.
			newPosition.y = floorY;
			velocity.y = 0;
			bCanJump = true;
		}
		position = newPosition;
	}
}
