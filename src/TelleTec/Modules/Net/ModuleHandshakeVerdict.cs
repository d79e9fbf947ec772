/*
 * Declares the four handshake verdicts, with Compatible as the zero default.
 */
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace TelleTec.Modules.Net;

public enum ModuleHandshakeVerdict
{
    Compatible,
    RemoteMissingModule,
    LocalMissingModule,
    ProtocolMismatch
}
