/*
 * Runs a version handshake for the networking layer's authentication. The server sends an empty
 * challenge. The client answers with its build version string and a boolean. The server accepts
 * the player only when that string exactly matches its own; otherwise it rejects with its own
 * version, which the client logs and shows as an incompatible-versions prompt. The class reuses
 * one writer and one reader across calls, so each method rewinds them first.
 */
using UnityEngine;
using System;
using HawkNetworking;

public class ConnectAuthentication : IHawkAuthenticator
{
    private const string PRODUCT_BUILD_VERSION = "EARLYACCESS-0.8.1.0-d83b821b2";

    private HawkNetWriter writer = new HawkNetWriter();
    private HawkNetReader reader = new HawkNetReader();

    public void ServerIssueChallenge(HawkNetworkManager networkManager, HawkConnection player, Action<HawkConnection, ArraySegment<byte>> issueChallenge)
    {
        writer.SeekZero();
        // The challenge carries no payload; a default segment is passed as is.
        issueChallenge(player, default(ArraySegment<byte>));
    }

    public void ClientHandleChallenge(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> data, Action<ArraySegment<byte>> handleChallenge)
    {
        writer.SeekZero();
        writer.Write(PRODUCT_BUILD_VERSION);
        // The boolean goes after the version because the server reads a string and then a boolean,
        // in that order.
        writer.Write(false);
        handleChallenge(writer.AsArraySegment());
    }

    public void ServerVerifyChallengeResponse(HawkNetworkManager networkManager, HawkConnection player, ArraySegment<byte> data, Action<HawkConnection> authUser, Action<HawkConnection, ArraySegment<byte>> rejectUser)
    {
        reader.SeekZero();
        reader.Replace(data.Array, data.Count);
        string version = reader.ReadString();
        bool bIsPreAlphaTester = reader.ReadBoolean();

        writer.SeekZero();
        // Comparison is an exact ordinal string match, so any difference in the version string
        // rejects the player.
        if (PRODUCT_BUILD_VERSION == version)
        {
            authUser(player);
        }
        else
        {
            // The reject payload is just the server's version string, which ClientHandleReject
            // reads back as a single string.
            writer.Write(PRODUCT_BUILD_VERSION);
            rejectUser(player, writer.AsArraySegment());
        }
    }

    public void ClientHandleReject(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> rejectReason)
    {
        reader.SeekZero();
        reader.Replace(rejectReason.Array, rejectReason.Count);
        string version = reader.ReadString();

        Debug.LogWarning("Authentication Failed - Wrong version: Theirs: " + version + " Mine: " + PRODUCT_BUILD_VERSION);
        // Null-conditional calls let the rejection still be logged when no prompts canvas exists.
        UnitySingleton<UIPromptsCanvas>.Instance?.HideJoiningUI();
        UnitySingleton<UIPromptsCanvas>.Instance?.ShowGenericPrompt("Failed To Join", "Incompatible Versions", new PromptButtonAction("Ok", null));
    }
}
