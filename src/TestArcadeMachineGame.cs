/*
 * Bounces a green ball inside a one-pixel white frame, playing a test sound on each wall hit. It
 * demonstrates the drawing helpers and the sound manager.
 */
using FMOD;
using System;
using UnityEngine;

public class TestArcadeMachineGame : ArcadeMachineGame
{
    int BallRadius;
    Vector2 ballPosition;
    Vector2 ballVelocity;

    System.Random random = new System.Random();

    readonly Color[] colors = new Color[] 
    {
        Color.red,
        Color.green,
        Color.blue,
        Color.cyan,
        Color.yellow
    };

    Sound testSound;

    protected override void OnStartGame(PlayerController playerController)
    {
        ballPosition.x = GetScreenWidth() / 2;
        ballPosition.y = GetScreenHeight() / 2;
        // 160 / 20 gives a radius of 8 pixels.
        BallRadius = GetScreenWidth() / 20;

        // (60, 30) pixels per second; UpdateGame scales it by deltaTime.
        ballVelocity = new Vector2(1, 0.5f) * 60;

        // The handle is kept so OnStopGame can release it. StopGame's UnloadAll would also release
        // it.
        testSound = soundManager.LoadSound("Test/Test.wav");
    }

    protected override void OnStopGame(PlayerController playerController)
    {
        soundManager.UnloadSound(testSound);
    }

    protected override void RenderGame(float deltaTime)
    {
        Fill(Color.white);
        // A white fill with a black 158x158 rectangle over it leaves only the outermost ring of
        // pixels white.
        Rect(Color.black, 1, 1, GetScreenWidth() - 2, GetScreenHeight() - 2);

        Circle(Color.green, (int)ballPosition.x, (int)ballPosition.y, BallRadius);
    }

    protected override void UpdateGame(float deltaTime)
    {
        ballPosition += ballVelocity * deltaTime;

        // These bounds are the inner black area, so the ball bounces off the frame rather than the
        // screen edge.
        float left = 1;
        float up = 1;
        float right = GetScreenWidth() - 2;
        float down = GetScreenHeight() - 2;

        if (ballPosition.x + BallRadius > right)
        {
            ballVelocity.x = -ballVelocity.x;
            // The ball is pushed back inside so it cannot trigger the bounce again next step. With
            // x=155 and r=8, 163 > 158, so x becomes 150 and vx becomes -60.
            ballPosition.x = right - BallRadius;
            soundManager.PlaySound(testSound, 1.0f);
        }
        else if (ballPosition.x - BallRadius < left)
        {
            ballVelocity.x = -ballVelocity.x;
            ballPosition.x = left + BallRadius;
            soundManager.PlaySound(testSound, 1.0f);
        }

        if (ballPosition.y + BallRadius > down)
        {
            ballVelocity.y = -ballVelocity.y;
            ballPosition.y = down - BallRadius;
            soundManager.PlaySound(testSound, 1.0f);
        }
        else if (ballPosition.y - BallRadius < up)
        {
            ballVelocity.y = -ballVelocity.y;
            ballPosition.y = up + BallRadius;
            soundManager.PlaySound(testSound, 1.0f);
        }
    }
}
