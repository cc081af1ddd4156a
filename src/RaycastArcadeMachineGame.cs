/*
 * Draws a top-down debug view of an 8x8 grid map for a ray-casting game. Walls are white blocks
 * and the player is a yellow dot. UpdateGame turns and moves the player from keyboard keys in cell
 * units. RenderWalls converts the position to 64-unit world space and steps each ray across
 * horizontal grid lines. Cells it visits are marked in green and sample points in magenta, and it
 * measures the distance to the first wall hit.
 */
using System;
using UnityEngine;

public class RaycastArcadeMachineGame : ArcadeMachineGame
{
    // Converts basic "cell" position to a grid position using a "block size".
    // Example:
    // cell{4, 4}
    // cellToGrid => cell / BlockSize => cell * BlockSize = position{256, 256}
    
    const int MapSize = 8;
    /// <summary>
    /// World units per map cell; cell positions times 64 give world coordinates.
    /// </summary>
    const int BlockSize = 64;
    /// <summary>
    /// 640 world units, or 10 cells, is the distance that maps to the full wall proportion.
    /// </summary>
    const int ViewDistance = 10 * BlockSize;

    const int FOV = 30;
    // x2 = 60.

    const int RayMax = 5;

    /// <summary>
    /// Indexed map[x, y], where nonzero means wall. Each literal row above is one x, so map[1,2] is
    /// 1. The outer border is entirely walls.
    /// </summary>
    byte[,] map;

    /// <summary>
    /// Stored in cell units, not world units; (4,4) places the player at a cell corner in the
    /// middle of the map.
    /// </summary>
    Vector2 playerPosition;

    /// <summary>
    /// Heading in degrees. UpdateGame keeps it within 0 to 360, and 0 points along +x.
    /// </summary>
    float angle;

    [SerializeField]
    Texture2D spriteSheet;

    protected override void OnStartGame(PlayerController playerController)
    {
        map = new byte[MapSize, MapSize]
        {
            { 1, 2, 1, 2, 1, 2, 1, 2 },
            { 2, 0, 1, 0, 0, 1, 0, 1 },
            { 1, 1, 0, 0, 0, 0, 1, 2 },
            { 2, 0, 0, 0, 0, 0, 0, 1 },
            { 1, 0, 0, 0, 0, 0, 0, 2 },
            { 2, 1, 0, 0, 0, 0, 1, 1 },
            { 1, 0, 1, 0, 0, 1, 0, 2 },
            { 2, 1, 2, 1, 2, 1, 2, 1 },
        };

        playerPosition = new Vector2(4, 4);

        angle = 0f;
    }
    protected override void OnStopGame(PlayerController playerController)
    {

    }

    protected override void RenderGame(float deltaTime)
    {
        Fill(Color.black);
        RenderWalls();
    }

    /// <summary>
    /// The lower half takes a floor tile, scaled by gray fading towards the middle. The upper half
    /// takes a ceiling tile, scaled by blue growing towards the top. Both tile indices are 0, so
    /// each row tiles the 8x8 block at the sheet's top-left corner.
    /// </summary>
    void RenderCeilingAndFloors()
    {
        // GetScreenHeight() / 2 is integer division before the float conversion, which gives 80.
        float halfYScreen = GetScreenHeight() / 2;

        int ceilingWallXIndex = 0;
        int ceilingWallYIndex = 0;

        int floorWallXIndex = 0;
        int floorWallYIndex = 0;

        for (int yIndex = 0; yIndex < halfYScreen; yIndex++)
        {
            float ratio = yIndex / halfYScreen;

            Color blueArc = Color.blue * ratio;
            Color grayArc = Color.gray * (1 - ratio);

            for (int xIndex = 0; xIndex < GetScreenWidth(); xIndex++)
            {
                // Write floor tile to screen.
                pixels[xIndex + GetScreenWidth() * yIndex] =
                    spriteSheet.GetPixel((xIndex % 8) + floorWallXIndex * 8, spriteSheet.height - ((floorWallYIndex + 1) * 8) + (yIndex % 8)) * grayArc;

                // Write on screen.
                pixels[xIndex + GetScreenWidth() * (yIndex + (int)halfYScreen)] =
                    spriteSheet.GetPixel((xIndex % 8) + ceilingWallXIndex * 8, spriteSheet.height - ((ceilingWallYIndex + 1) * 8) + (yIndex % 8)) * blueArc;
            }
        }
    }

    void RenderWalls()
    {
        int numberRays = 15;
        
        // 160 / 8 = 20 screen pixels per map cell on the minimap.
        float gridCellWidth = GetScreenWidth() / MapSize;
        // 160 / 30 is integer division, giving 5 before rounding, so each ray owns a 5-pixel-wide
        // screen strip.
        int fovPerRayWidth = Mathf.RoundToInt(GetScreenWidth() / FOV);

        int wallXScreen = 0;
        
        // Rect map.
        for (int x = 0; x < MapSize; x++)
            for (int y = 0; y < MapSize; y++)
                if (map[x,y] != 0)
                    Rect(Color.white, (int)(x * gridCellWidth), (int)(y * gridCellWidth), (int)gridCellWidth, (int)gridCellWidth);



        // 30 iterations from -15 to 14. Each strip is 5 wide, so they reach 150 of the 160
        // columns.
        for(int rayIndex = -numberRays; rayIndex < numberRays; rayIndex++)
        {
            float rayAngle = angle;
            
            if (rayAngle < 0)
                rayAngle = 360f + angle;

            if (rayAngle > 360f)
                rayAngle = 360f - angle;

            float rayAngleInRadians = Mathf.Deg2Rad * rayAngle;
            // 2 part stuff.
            float yx, xx, yy;
            float xa, xxa, ya;
            
            // xxa and ya keep the ray's world-space start so that dist can be measured after
            // stepping.
            xxa = xa = playerPosition.x * 64;
            ya = yy = playerPosition.y * 64;

            // Below 180 degrees the ray rises, and the first step goes to the next multiple of 64
            // above yy. From yy=256 that is 320, not 256. At 45 degrees from (256,256) the step is
            // (64, 64).
            if (rayAngle < 180)
            {
                xx = (int)(yy / 64) * BlockSize;
                xx = 64 - (yy - xx);
                yx = xx / Mathf.Tan(rayAngleInRadians);
                xa += yx;
                yy += xx;
                xx = 64;
            }
            else
            {
                xx = (int)(yy / 64) * BlockSize;
                xx = xx - yy;
                yx = xx / Mathf.Tan(rayAngleInRadians);
                xa += yx;
                yy += xx;
                xx = -64;
            }

            // Depth counter. It caps the march at 8 grid lines, and a wall hit forces it to the
            // limit to end the loop.
            int dof = 0;

            // Stays float.MaxValue when no wall is hit within 8 steps.
            float dist = float.MaxValue;

            while(dof < MapSize)
            {
                int gridMapPositionX = Mathf.FloorToInt(xa / 64);
                int gridMapPositionY = Mathf.FloorToInt(yy / 64);
                // Green square in the visited cell and magenta dot at the sample point, both
                // scaled to the minimap.
                Rect(Color.green, (int)(gridMapPositionX * gridCellWidth) + (int)gridCellWidth / 4, (int)(gridMapPositionY * gridCellWidth) + (int)gridCellWidth / 4, (int)(gridCellWidth / 2), (int)(gridCellWidth / 2));
                Circle(Color.magenta, (int)((xa/64) * gridCellWidth), (int)((yy / 64) * gridCellWidth), 1);

                xa += yx;
                yy += xx;
                dof++;

                // Out-of-map cells are only marked, never tested, so the ray keeps stepping until
                // the depth cap.
                if (gridMapPositionX < MapSize && gridMapPositionX >= 0 && gridMapPositionY < MapSize && gridMapPositionY >= 0)
                {
                    if(map[gridMapPositionX, gridMapPositionY] != 0)
                    {
                        dof = MapSize;
                        // By this point xa and yy have already advanced, so the distance reaches
                        // one step past the sample that found the wall.
                        dist = Mathf.Sqrt((xa - xxa) * (xa - xxa) + (yy - ya) * (yy - ya));
                    }
                }
            }

            xa = playerPosition.x * 64;
            yy = playerPosition.y * 64;
            
            if(rayAngle >= 90 && rayAngle < 270)
            {
                yx = (int)(xa / 64) * BlockSize;
                yx = xa - yx;
                xx = Mathf.Atan(rayAngleInRadians) * yx;
            }
            else
            {
                yx = (int)(xa / 64) * BlockSize;
                yx = 64 - (xa - yx);
                xx = Mathf.Atan(rayAngleInRadians) * yx;
            }

            // distY never changes from float.MaxValue, so disT always equals dist from the
            // horizontal-line march.
            dof = 0;
            float distY = float.MaxValue;
            float disT = distY < dist ? distY : dist;

            // The screen is square, so the height is also the width.
            int screenHeight = GetScreenHeight();

            // The wall band runs from heightMax up to 160 - heightMax. At dist 128, the proportion
            // is 0.2 and the band is rows 32..128. At a proportion of 0.5 or more, min >= max and
            // the band is empty.
            float wallProportion = disT / ViewDistance;
            float heightMax = screenHeight * wallProportion;

            int min = (int)heightMax;
            int max = (int)(screenHeight - heightMax);
            
            // Render wall.
            int fieldOfView = GetScreenWidth();
            for(int rayFov = 0; rayFov < fovPerRayWidth; rayFov++)
                if (rayFov + wallXScreen < fieldOfView)
                    for (int height = min; height < max; height++)
                    {
                        // Write wall.
                    }

            // Increment wall X position.
            wallXScreen += fovPerRayWidth;

            disT /= 64;

            // This uses the player's heading rather than rayAngle: a blue dot two cells ahead,
            // drawn the same for every ray.
            float rayAngleInRadiansAdd = Mathf.Deg2Rad * angle;
            float directionX = Mathf.Cos(rayAngleInRadiansAdd) * 2;
            float directionY = Mathf.Sin(rayAngleInRadiansAdd) * 2;

            Vector2 direction = new Vector2(directionX, directionY);

            Circle(Color.blue, (int)((playerPosition.x + direction.x) * gridCellWidth), (int)((playerPosition.y + direction.y) * gridCellWidth), 1);
        }

        Circle(Color.yellow, (int)(playerPosition.x * gridCellWidth), (int)(playerPosition.y * gridCellWidth), 2);
    }

    /// <summary>
    /// Reads Unity's keyboard directly rather than the shared inputManager. Arrows turn at 50
    /// degrees per second, and W/S/D/A move at 1 cell per second.
    /// </summary>
    protected override void UpdateGame(float deltaTime)
    {
        // 0 - 360.
        if (Input.GetKey(KeyCode.RightArrow))
            angle -= deltaTime * 50;
        if (Input.GetKey(KeyCode.LeftArrow))
            angle += deltaTime * 50;

        // A single add or subtract corrects at most one full turn, which is enough for per-frame
        // turns of 50 * deltaTime.
        if (angle < 0)
            angle = 360f + angle;
        
        if (angle > 360f)
            angle = angle - 360f;

        // Each axis is -1, 0 or 1. Opposing keys cancel out.
        float forwardAxis = Convert.ToInt32(Input.GetKey(KeyCode.W)) - Convert.ToInt32(Input.GetKey(KeyCode.S));
        float rightAxis = Convert.ToInt32(Input.GetKey(KeyCode.D)) - Convert.ToInt32(Input.GetKey(KeyCode.A));

        // Test.
        float speed = 1f;

        // (45 / 360) * 2pi = rad.
        float desiredAngleInRadians = Mathf.Deg2Rad * angle;
        float directionX = Mathf.Cos(desiredAngleInRadians) * speed;
        float directionY = Mathf.Sin(desiredAngleInRadians) * speed;
        Vector2 direction = new Vector2(directionX, directionY);

        // (45 / 360) * 2pi = rad.
        float desiredRightAngleInRadians = Mathf.Deg2Rad * (angle + 90);
        directionX = Mathf.Cos(desiredRightAngleInRadians) * speed;
        directionY = Mathf.Sin(desiredRightAngleInRadians) * speed;
        Vector2 directionRight = new Vector2(directionX, directionY);

        // At angle 0 with W held for 0.5 s, x grows by 0.5 cells. The strafe vector is the heading
        // turned by +90 degrees.
        playerPosition += direction * forwardAxis * deltaTime;
        playerPosition += directionRight * rightAxis * deltaTime;
    }
}
