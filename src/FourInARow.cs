/*
 * Keeps a column-drop grid game on the server and mirrors it to clients. FourInARowBoardData
 * stores one token per cell, row by row, and serializes one byte per cell. The server drops tokens
 * with PlaceToken or clears the grid with ResetBoard, sends the whole board, and runs
 * OnBoardUpdated; clients run it after deserializing. That pass spawns a falling visual for each
 * newly filled cell and removes visuals, coroutines and sounds for cells that became empty.
 * NetworkStart creates the board, the visual array and the coroutine map, which these calls need.
 */
using HawkNetworking;
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The wire format has no size header: Deserialize reads exactly as many bytes as this board has
/// cells. Sender and receiver must therefore be built with the same width and height.
/// </summary>
public class FourInARowBoardData : IHawkMessage
{
	FourInRowToken[] boardData = null;
	int gridWidth = 0;
	int gridHeight = 0;

	public FourInARowBoardData(int gridWidth, int gridHeight)
	{
		this.gridWidth = gridWidth;
		this.gridHeight = gridHeight;

		boardData = new FourInRowToken[(gridWidth * gridHeight)];
	}

	/// <summary>
	/// Unchecked flat index. It throws outside 0 to width*height-1, unlike the x,y overload.
	/// </summary>
	public FourInRowToken Get(int index)
	{
		return boardData[index];
	}

	public FourInRowToken Get(int x, int y)
	{
		// Out-of-range cells read as None rather than throwing.
		if(x < 0 || y < 0 || x >= gridWidth || y >= gridHeight)
		{
			return FourInRowToken.None;
		}
		else
		{
			// Row-major layout: on a 7-wide board, (3,2) is index 3 + 2*7 = 17.
			return boardData[x + (y * gridWidth)];
		}
	}

	public void Set(int x, int y, FourInRowToken token)
	{
		// Writes outside the grid are silently ignored.
		if (x < 0 || y < 0 || x >= gridWidth || y >= gridHeight)
		{
			return;
		}

		boardData[x + (y * gridWidth)] = token;
	}

	public void Reset()
	{
		for (int i = 0; i < boardData.Length; i++)
		{
			boardData[i] = FourInRowToken.None;
		}
	}

	/// <summary>
	/// Reads one byte per existing cell in index order, matching Serialize.
	/// </summary>
	public void Deserialize(HawkNetReader reader)
	{
		int length = boardData.Length;
		for (int i = 0; i < length; i++)
		{
			boardData[i] = (FourInRowToken)reader.ReadByte();
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		int length = boardData.Length;
		for (int i = 0; i < length; i++)
		{
			writer.Write((byte)boardData[i]);
		}
	}
}

public class FourInARow : HawkNetworkBehaviour
{
	#region RPCs
	byte RPC_CLIENT_UPDATE_BOARD = 0;
	#endregion

	[SerializeField]
	private int gridWidth = 7;
	[SerializeField]
	private int gridHeight = 6;
	[SerializeField]
	private GameObject token1Prefab = null;
	[SerializeField]
	private GameObject token2Prefab = null;
	[SerializeField]
	private float distanceX = 2f;
	[SerializeField]
	private float distanceY = 2f;
	[SerializeField]
	private Transform bottomLeftTokenPosition = null;
	[SerializeField]
	[EventRef]
	private string fallingSound = "event:/Objects/Objects_FourInARow_Jungle_StoneSlide";
	[SerializeField]
	[EventRef]
	private string finishedFallingSound = "event:/Objects/Objects_FourInARow_Jungle_StoneHit";

	/// <summary>
	/// The token the next PlaceToken drops. It is kept only on the server and alternates only when
	/// a token was actually placed.
	/// </summary>
	private FourInRowToken nextToken = FourInRowToken.Token1;

	private FourInARowBoardData boardData = null;
	/// <summary>
	/// The spawned visual for each cell, using the same indexing as boardData; null where no visual
	/// exists.
	/// </summary>
	private GameObject[] tokensBoard_Spawned = null;

	/// <summary>
	/// Falling-sound instances keyed by token object, so a token removed mid-fall can have its
	/// sound stopped.
	/// </summary>
	private List<KeyValuePair<GameObject, FMOD.Studio.EventInstance>> soundInstances = new List<KeyValuePair<GameObject, FMOD.Studio.EventInstance>>();

	/// <summary>
	/// The running fall coroutine per token, so it can be stopped if the cell empties before
	/// landing.
	/// </summary>
	private Dictionary<GameObject, Coroutine> movementCoroutines = null;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_UPDATE_BOARD = networkObject.RegisterRPC((HawkNetReader reader, HawkRPCInfo info) => ClientUpdateBoard(reader, info));
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Sizes come from the serialized fields at this moment.
		boardData = new FourInARowBoardData(gridWidth, gridHeight);
		tokensBoard_Spawned = new GameObject[(gridWidth * gridHeight)];
		movementCoroutines = new Dictionary<GameObject, Coroutine>();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		DestroyAllSoundInstances();
	}

	/// <summary>
	/// Stops and releases every falling sound that is still valid, then empties the list.
	/// </summary>
	private void DestroyAllSoundInstances()
	{
		if(soundInstances != null)
		{
			int numInstances = soundInstances.Count;
			for (int i = 0; i < numInstances; i++)
			{
				if(soundInstances[i].Value.isValid())
				{
					soundInstances[i].Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
					soundInstances[i].Value.release();
				}
			}
			soundInstances.Clear();
		}
	}

	public void ResetBoard()
	{
		if (networkObject == null || !networkObject.IsServer()) { return; }

		// Once the data is cleared, OnBoardUpdated removes every visual because all cells read
		// None.
		boardData.Reset();
		networkObject.SendRPC(RPC_CLIENT_UPDATE_BOARD, true, RPCRecievers.Server | RPCRecievers.All, 
			HawkNetworking.SerializerDeserializerExtensions.SerializeNonAlloc(boardData));
		// The server returns early from its own RPC, so it refreshes its visuals here.
		OnBoardUpdated();
	}

	public void PlaceToken(int x)
	{
		if (networkObject == null || !networkObject.IsServer()) { return; }

		// An out-of-range or full column places nothing, yet the board is still sent and
		// refreshed.
		PlaceToken_Internal(nextToken, x);
		networkObject.SendRPC(RPC_CLIENT_UPDATE_BOARD, true, RPCRecievers.Server | RPCRecievers.All, 
			HawkNetworking.SerializerDeserializerExtensions.SerializeNonAlloc(boardData));
		OnBoardUpdated();
	}

	private void PlaceToken_Internal(FourInRowToken token, int x)
	{
		if (x < 0 || x >= gridWidth) { return; }

		bool bConsumed = false;
		// Scans up from y = 0, the bottom row, and fills the first empty cell. A column holding
		// two tokens gets the new one at y = 2, and a full column leaves bConsumed false.
		for (int y = 0; y < gridHeight; y++)
		{
			if (boardData.Get(x, y) == FourInRowToken.None)
			{
				bConsumed = true;
				boardData.Set(x, y, token);
				break;
			}
		}

		// basic toggle?
		if (bConsumed)
		{
			if (nextToken == FourInRowToken.Token1)
			{
				nextToken = FourInRowToken.Token2;
			}
			else
			{
				nextToken = FourInRowToken.Token1;
			}
		}
	}

	/// <summary>
	/// Compares data with visuals. A filled cell without a visual gets one spawned, and an empty
	/// cell with a visual loses it. Cells where both agree are left untouched.
	/// </summary>
	private void OnBoardUpdated()
	{
		for (int x = 0; x < gridWidth; x++)
		{
			for (int y = 0; y < gridHeight; y++)
			{
				int index = (x + (y * gridWidth));
				FourInRowToken token = boardData.Get(index);
				GameObject tokenGameObject = tokensBoard_Spawned[index];

				if (token != FourInRowToken.None)
				{
					if (!tokenGameObject)
					{
						if (bottomLeftTokenPosition)
						{
							// Token2, and any other non-None value, uses token2Prefab.
							GameObject tokenPrefab = token == FourInRowToken.Token1 ? token1Prefab : token2Prefab;
							if (tokenPrefab)
							{
								GameObject spawnedToken = GameObject.Instantiate(tokenPrefab, transform, true);
								// The token starts above its column: bottom-left, moved up by
								// distanceY*gridWidth and right by distanceX*x. With width 7 and
								// distanceY 2, it starts 14 units above the bottom row.
								spawnedToken.transform.position = bottomLeftTokenPosition.position + (transform.up * (distanceY * gridWidth)) + (transform.right * (distanceX * x));
								spawnedToken.transform.localRotation = Quaternion.identity;

								// start moving
								movementCoroutines.Add(spawnedToken, StartCoroutine(MoveTokenToPoint(spawnedToken, x, y)));

								tokensBoard_Spawned[index] = spawnedToken;
							}
						}
					}
				}
				else
				{
					if (tokenGameObject)
					{
						// A token removed mid-fall has its movement stopped and its map entry
						// dropped.
						if (movementCoroutines.TryGetValue(tokenGameObject, out Coroutine movementCoroutine))
						{
							StopCoroutine(movementCoroutine);
							movementCoroutines.Remove(tokenGameObject);
						}

						// stop the falling sound
						int numSoundInstances = soundInstances.Count;
						// Only the last matching sound is stopped and released. Its list entry is
						// not removed here.
						for (int i = (numSoundInstances - 1); i >= 0; i--)
						{
							if (soundInstances[i].Key == tokenGameObject)
							{
								soundInstances[i].Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
								soundInstances[i].Value.release();

								break;
							}
						}

						Destroy(tokenGameObject);
						tokensBoard_Spawned[index] = null;
					}
				}
			}
		}
	}

	/// <summary>
	/// Drops the token toward its cell at a speed that grows by 9.81 per second. The falling sound
	/// moves with it, and the fall ends within 0.05 units of the target.
	/// </summary>
	private IEnumerator MoveTokenToPoint(GameObject tokenGameObject, int gridX, int gridY)
	{
		bool bFinished = false;

		float velocity = 0.0f;

		// The default instance is invalid, and the isValid checks below rely on that when no
		// falling sound is set.
		FMOD.Studio.EventInstance soundInstance = new FMOD.Studio.EventInstance();
		if (!string.IsNullOrEmpty(fallingSound))
		{
			soundInstance = RuntimeManager.CreateInstance(fallingSound);
			soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(tokenGameObject.transform.position));
			soundInstance.start();

			soundInstances.Add(new KeyValuePair<GameObject, FMOD.Studio.EventInstance>(tokenGameObject, soundInstance));
		}

		while (!bFinished)
		{
			// Each step waits a frame first, so movement begins on the frame after spawning.
			yield return null;
			velocity += (9.81f * Time.deltaTime);

			// The target is recomputed every frame from the current transforms.
			Vector3 targetPosition = bottomLeftTokenPosition.position + (transform.up * (distanceY * gridY)) + (transform.right * (distanceX * gridX));
			Vector3 currentPosition = tokenGameObject.transform.position;
			// MoveTowards never overshoots, so the token lands exactly once velocity*deltaTime
			// covers the gap.
			currentPosition = Vector3.MoveTowards(currentPosition, targetPosition, velocity * Time.deltaTime);

			if (soundInstance.isValid())
			{
				soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(currentPosition));
			}

			tokenGameObject.transform.position = currentPosition;

			float distanceSqr = (currentPosition - targetPosition).sqrMagnitude;
			// 0.0025 is 0.05 squared.
			bFinished = distanceSqr <= 0.0025f;
		}

		// A normal landing fades the sound out and removes its entry. A coroutine stopped by
		// OnBoardUpdated never reaches this point.
		if(soundInstance.isValid())
		{
			soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			soundInstance.release();

			int numSoundInstances = soundInstances.Count;
			for(int i = (numSoundInstances - 1); i >= 0; i--)
			{
				if(soundInstances[i].Key == tokenGameObject)
				{
					soundInstances.RemoveAt(i);
					break;
				}
			}
		}

		if (!string.IsNullOrEmpty(finishedFallingSound) && tokenGameObject)
		{
			RuntimeManager.PlayOneShot(finishedFallingSound, tokenGameObject.transform.position);
		}
	}

	#region Client Side
	private void ClientUpdateBoard(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already refreshed in ResetBoard or PlaceToken. Clients replace the board with
		// the server's bytes, then rebuild visuals.
		if (networkObject.IsServer()) { return; }
		boardData = HawkNetworking.SerializerDeserializerExtensions.Deserialize(boardData, reader.ReadBytesAndSize());
		OnBoardUpdated();
	}
	#endregion
}
