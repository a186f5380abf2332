namespace NorlaTra.InteractionAnimationApi.Networking
{
    /// <summary>Lifecycle command carried by InteractionSyncPacket, written as one byte.</summary>
    internal enum InteractionSyncCommandKind : byte { Start, BeginExit, Stop }
}
