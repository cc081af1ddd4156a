/*
 * Ghost gravestone that counts as a mine ore. In the rock machine it plays the ghost crush. The
 * first time a player grabs it, it turns every MineLight spooky and switches the mine ambience to
 * its secret mode. It also notifies the miner job mission and the mine area.
 */
using UnityEngine;

public class MineGhostGraveStone : MineOre, IGrabInteract
{
    private bool bSpook;

    /// <summary>
    /// Overrides the base rock crush, so the machine plays the ghost variant.
    /// </summary>
    public override void Break(RockMachine rockMachine)
    {
        if (rockMachine)
        {
            rockMachine.PlayCrushed(RockMachineCrush.Ghost);
        }
    }

    public bool IsGrabable()
    {
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // bSpook limits the grab effects to the first grab of this gravestone.
        if (!bSpook)
        {
            bSpook = true;
            // includeInactive finds lights in disabled objects too, so those are spooky when
            // enabled later.
            MineLight[] mineLights = Object.FindObjectsOfType<MineLight>(includeInactive: true);
            foreach (MineLight mineLight in mineLights)
            {
                mineLight.SetSpooky(bSpooky: true);
            }
            MineAmbience mineAmbience = Object.FindObjectOfType<MineAmbience>();
            if (mineAmbience)
            {
                mineAmbience.SetSecret(bOn: true);
            }
            MinerJobMission minerJobMission = Object.FindObjectOfType<MinerJobMission>();
            if (minerJobMission)
            {
                minerJobMission.OnServerGhostRockGrabbed();
            }
            MineArea mineArea = Object.FindObjectOfType<MineArea>();
            if (mineArea)
            {
                mineArea.OnGhostRockGrabbed();
            }
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }
}
