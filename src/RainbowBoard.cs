/*
 * Runs a board of coloured tiles where the server picks a five-colour palette and a random colour
 * per tile. It can also pick one colour whose tiles stay up while all others fall.
 * RainbowBoardData holds the palette materials, the drop index and each tile's palette index, and
 * writes and reads them in one fixed order. Server methods only edit boardData and set a dirty
 * flag. The server's Update then applies the board to its own tiles, sends the data by RPC and
 * clears the flag. Clients read the RPC on the main update loop and apply the same
 * RefreshColorBoard.
 */
using System;
using System.Linq;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Network message carrying the palette colours, the drop index and each tile's colour index.
/// </summary>
public class RainbowBoardData : IHawkMessage
{
	/// <summary>
	/// Sizes are fixed here and are never sent over the network, so every peer must build this with
	/// the same palette size and tile count.
	/// </summary>
	public RainbowBoardData(Material defaultMaterial, int maxColors, int maxTiles)
	{
		sharedMaterials = new Material[maxColors];
		tilesMaterialIndex = new byte[maxTiles];
		tileMaterialDropIndex = -1;
		// Create new instance of the material for this to have different colors.
		for (int i = 0; i < maxColors; ++i)
		{
			// Each palette slot gets its own copy of the material. Recolouring one slot then
			// leaves the others and the default material unchanged.
			sharedMaterials[i] = new Material(defaultMaterial);
		}
	}

	/// <summary>
	/// Reads values in exactly the order Serialize writes them. There is no length prefix, so a
	/// size mismatch between peers shifts every later value.
	/// </summary>
	public void Deserialize(HawkNetReader reader)
	{
		foreach (Material sharedMaterial in sharedMaterials)
		{
			sharedMaterial.color = reader.ReadColor();
		}
		// The drop index is sent as a signed byte, so -1 round-trips intact.
		tileMaterialDropIndex = reader.ReadSByte();
		for (int i = 0; i < tilesMaterialIndex.Length; ++i)
		{
			tilesMaterialIndex[i] = reader.ReadByte();
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		foreach (Material sharedMaterial in sharedMaterials)
		{
			writer.Write(sharedMaterial.color);
		}
		writer.Write((sbyte)tileMaterialDropIndex);
		foreach (byte tileMaterialIndex in tilesMaterialIndex)
		{
			writer.Write(tileMaterialIndex);
		}
	}

	public Material[] sharedMaterials;

	public byte[] tilesMaterialIndex;
	// -1 when none, otherwise index for the color.
	public int tileMaterialDropIndex;
}

[DisallowMultipleComponent]
public class RainbowBoard : StaticObject
{
	protected override void Awake()
	{
		base.Awake();
		// The order of the children fixes which tile each entry of tilesMaterialIndex refers to.
		// The hierarchy must therefore match on every peer.
		this.tiles = GetComponentsInChildren<RainbowBoardTile>();
		boardData = new RainbowBoardData(tileMaterial, MAX_COLORS, this.tiles.Length);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_RAINBOWBOARD_CHANGED = networkObject.RegisterRPC(ClientRainbowBoardChanged);
	}

	private void Update()
	{
		if (networkObject == null)
		{
			return;
		}
		// Only the server pushes changes. Clients refresh only when the RPC arrives.
		if (networkObject.IsServer())
		{
			if (bServerBoardDirty)
			{
				// The server applies the board to its own tiles first, then broadcasts it.
				RefreshColorBoard();
				ServerSendBoardData();
			}
		}
	}

	private void RefreshColorBoard()
	{
		if (boardData == null)
		{
			return;
		}

		// If the tile count differs from the data's tile count, nothing is applied at all.
		if (tiles == null || tiles.Length != boardData.tilesMaterialIndex.Length)
		{
			return;
		}

		for (int i = 0; i < tiles.Length; ++i)
		{
			int colorIndex = boardData.tilesMaterialIndex[i];
			var material = boardData.sharedMaterials[colorIndex];
			tiles[i].SetMaterial(material);
			// A tile drops when a drop index is set and the tile's colour differs from it. With a
			// drop index of 2, tiles using colour 2 are restored and tiles using colours 0, 1, 3
			// or 4 fall.
			if (boardData.tileMaterialDropIndex != colorIndex && boardData.tileMaterialDropIndex != -1)
			{
				tiles[i].Drop();
			}
			else
			{
				tiles[i].Restore();
			}
		}
	}

	public void ServerDropTilesWithoutColor(Color color)
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		if (boardData == null)
		{
			return;
		}
		// FindIndex returns -1 when no palette colour matches exactly. That value then means no
		// drop, and every tile is restored on the next refresh.
		int index = Array.FindIndex(boardData.sharedMaterials, (x) => x.color == color);
		boardData.tileMaterialDropIndex = index;
		this.bServerBoardDirty = true;
	}

	public void ServerRestoreTiles()
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		if (boardData == null)
		{
			return;
		}
		boardData.tileMaterialDropIndex = -1;
		this.bServerBoardDirty = true;
	}

	public void ServerGenerateNewBoard()
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		// Restoring first clears the drop index, so the new board starts with every tile up.
		ServerRestoreTiles();
		ServerRndColorPallete();
		ServerRndColorBoard();
	}

	private void ServerRndColorPallete()
	{
		if (!networkObject.IsServer())
		{
			return;
		}

		if (boardData == null)
		{
			return;
		}

		for (int i = 0; i < boardData.sharedMaterials.Length; ++i)
		{
			var material = boardData.sharedMaterials[i];
			// Any hue, full saturation and a brightness between 0.7 and 1.
			material.color = UnityEngine.Random.ColorHSV(0, 1, 1, 1, 0.7f, 1);
		}
		this.bServerBoardDirty = true;
	}

	private void ServerRndColorBoard()
	{
		if (tiles == null || boardData == null || !networkObject.IsServer())
		{
			return;
		}
		if (boardData.sharedMaterials.Length == 0 || boardData.tilesMaterialIndex.Length == 0)
		{
			return;
		}
		for (int i = 0; i < boardData.tilesMaterialIndex.Length; ++i)
		{
			// Integer Random.Range excludes the upper bound, giving indices 0 to 4, which fit in a
			// byte.
			boardData.tilesMaterialIndex[i] = (byte)UnityEngine.Random.Range(0, boardData.sharedMaterials.Length);
		}
		this.bServerBoardDirty = true;
	}

	public Color GetRndColorFromBoard()
	{
		if (boardData == null)
		{
			return Color.white;
		}
		// Picks a palette slot uniformly, not weighted by how many tiles use each colour.
		int index = UnityEngine.Random.Range(0, boardData.sharedMaterials.Length);
		return boardData.sharedMaterials[index].color;
	}

	private void ServerSendBoardData()
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		// The flag is cleared before sending, so a change made later starts a new send on the next
		// Update.
		this.bServerBoardDirty = false;
		
		networkObject.SendRPC(RPC_CLIENT_RAINBOWBOARD_CHANGED, RPCRecievers.All, boardData.SerializeNonAlloc());
	}

	private void ClientRainbowBoardChanged(HawkNetReader reader, HawkRPCInfo info)
	{
		// The payload is decoded and applied inside MainThreadManager.Run with the Update mode,
		// where Unity material and component calls are made.
		MainThreadManager.Run(delegate
		{
			boardData.Deserialize(reader.ReadBytesAndSize());
			RefreshColorBoard();
		}, UpdateMode.Update, true);
	}

	private RainbowBoardData boardData;
	
	private RainbowBoardTile[] tiles;
	private bool bServerBoardDirty;

	private byte RPC_CLIENT_RAINBOWBOARD_CHANGED;
	
	[SerializeField]
	private Material tileMaterial;
	/// <summary>
	/// Palette size, and the number of colours each board is drawn from.
	/// </summary>
	private const int MAX_COLORS = 5;
}
