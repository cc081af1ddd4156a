/*
 * Holds two byte scores and shows them on two text fields. The server changes scores through
 * UpdateScores or ResetScores, which both go through SetScores. SetScores updates the local values
 * and text and, on the server, sends both bytes in an RPC. Clients apply that RPC through the same
 * SetScores, and the server ignores its own copy, so the broadcast does not loop.
 */
using HawkNetworking;
using TMPro;
using UnityEngine;

/// <summary>
/// simple generic scoreboard for footbal and other games.
/// </summary>
public class FootBallScoreBoard : HawkNetworkBehaviour
{
	#region RPCs
	byte RPC_CLIENT_UPDATE_SCORES = 0;
	#endregion

	[SerializeField]
	private TextMeshPro leftScoreText = null;
	[SerializeField]
	private TextMeshPro rightScoreText = null;

	private byte leftScore = 0;
	private byte rightScore = 0;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_UPDATE_SCORES = networkObject.RegisterRPC((HawkNetReader reader, HawkRPCInfo info) => ClientUpdateScores(reader, info));
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	private void SetScores(byte lscore, byte rscore)
	{
		leftScore = lscore;
		if (leftScoreText)
		{
			leftScoreText.text = lscore.ToString();
		}

		rightScore = rscore;
		if (rightScoreText)
		{
			rightScoreText.text = rscore.ToString();
		}

		// Only the server sends, so a client calling SetScores changes only its own values and
		// text.
		if(networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_UPDATE_SCORES, true, RPCRecievers.Server | RPCRecievers.All, leftScore, rightScore);
		}
	}

	public bool UpdateScores(byte leftScoreIncrement, byte rightScoreIncrement)
	{
		// Returns false without changing anything on clients or before a network object exists.
		// FootballMinigame uses this result to decide whether a goal counted.
		if (networkObject == null || !networkObject.IsServer()) { return false; }

		// The increment is added as an int and cast back to byte. For example, left 2 with
		// increment 1 gives 3.
		byte nextLeftScore = (byte)(leftScore + leftScoreIncrement);
		if(nextLeftScore > leftScore)
		{
			nextLeftScore = (byte)Mathf.Clamp(nextLeftScore, byte.MinValue, byte.MaxValue);
		}

		byte nextRightScore = (byte)(rightScore + rightScoreIncrement);
		if(nextRightScore > rightScore)
		{
			nextRightScore = (byte)Mathf.Clamp(nextRightScore, byte.MinValue, byte.MaxValue);
		}

		SetScores(nextLeftScore, nextRightScore);
		return true;
	}

	public void ResetScores()
	{
		// There is no server check here. On a client this only zeroes the local display, because
		// SetScores sends only from the server.
		SetScores(0, 0);
	}

	#region RPCs
	private void ClientUpdateScores(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server set its scores before sending, so it ignores its own broadcast (which would
		// send again). Reads left then right, matching the argument order sent by SetScores.
		if (networkObject.IsServer()) { return; }
		SetScores(reader.ReadByte(), reader.ReadByte());
	}
	#endregion

	public byte GetLeftScore()
	{
		return leftScore;
	}

	public byte GetRightScore()
	{
		return rightScore;
	}
}
