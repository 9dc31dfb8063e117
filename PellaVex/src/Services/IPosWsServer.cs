/*
 * Server contract that tracks clients by uuid, place id and table id. It raises events for
 * received packets, closed clients and status changes. It sends packets to one client, to given
 * places, to a table's client or to everyone.
 */
using PellaVex.Models;

namespace PellaVex.Services;

public interface IPosWsServer
{
    int Port { get; }
    bool IsListening { get; }
    IReadOnlyList<PosWsClient> Clients { get; }

    event Action<PosWsClient, PosPacket> MessageReceived;
    event Action<PosWsClient> ClientClosed;
    event Action<bool> StatusChanged;

    void Start();
    void Stop();
    void SetClient(string uuid, int placeId, int tableId);
    PosWsClient GetClient(string uuid);
    IReadOnlyList<PosWsClient> GetClients(int placeId);
    PosWsClient GetClientTablePos(int tableId);
    /// <summary>
    /// The excludeUuid parameter is optional and defaults to null.
    /// </summary>
    IReadOnlyList<int> GetOccupiedTableIds(string excludeUuid = null);
    void Send(string uuid, PosPacket packet);
    void SendToPlaces(PosPacket packet, IReadOnlyList<int> placeIds);
    void SendToTablePos(PosPacket packet, int tableId);
    void SendAll(PosPacket packet);
}
