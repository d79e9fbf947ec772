/*
 * The callback shapes an ExternalPossessionDriverDescriptor holds, as ExternalPossessionRegistry
 * invokes them.
 */
namespace TelleTec.Modules.Possession;

/// <summary>
/// The enemy arrives typed as object, so a handler casts it to the enemy type it drives before
/// reading it; the bool result is the handler's answer for that enemy.
/// </summary>
public delegate bool ExternalPossessionEligibilityHandler(object enemy);

/// <summary>
/// Unlike the eligibility check, the start call also carries the enemy's network id, the
/// controlling client's id and the server time.
/// </summary>
public delegate void ExternalPossessionStartHandler(object enemy, ulong enemyNetId, ulong controllerClientId, float serverNow);

/// <summary>
/// One call carries a whole frame of input as plain values: the move axes, the look angles, two
/// ints of flags and actions, the lethal switch, the server time and the frame's dt.
/// </summary>
public delegate void ExternalPossessionTickHandler(object enemy, ulong enemyNetId, ulong controllerClientId, float moveX, float moveY,
    float lookYaw, float lookPitch, int inputFlags, int auxAction, bool allowLethal, float serverNow, float dt);

public delegate void ExternalPossessionEnemyHandler(object enemy, ulong enemyNetId);

public delegate bool ExternalPossessionEnemyPredicate(object enemy, ulong enemyNetId);

/// <summary>
/// Both gates come in as arguments, so the handler's bool is its own answer given whether the
/// attack is armed and whether lethal hits are allowed.
/// </summary>
public delegate bool ExternalPossessionContactAttackHandler(object enemy, bool isAttackArmed, bool allowLethal);

public delegate void ExternalPossessionClientLeaseHandler(object enemy, ulong enemyNetId, bool active);

/// <summary>
/// All six camera values are out parameters, so C# makes an implementation assign each one on every
/// return path, including when it returns false.
/// </summary>
public delegate bool ExternalPossessionCameraOverrideHandler(object enemy, out float pivotX, out float pivotY, out float pivotZ,
    out float pivotHeightOffset, out float desiredDistance, out bool snapImmediate);

/// <summary>
/// The caller owns tipsBuffer and hands in every key label as a string; unaffordableMask, being
/// out, must be set even when nothing is written.
/// </summary>
public delegate int ExternalPossessionHudTipsHandler(object enemy, string primaryKey, string secondaryKey, string specialKey,
    string jumpKey, string freeLookKey, string leaveKey, string[] tipsBuffer, out int unaffordableMask);

/// <summary>
/// The roots go into a caller-supplied buffer, and outlineChannel must be assigned on every path.
/// </summary>
public delegate int ExternalPossessionGhostOutlinesHandler(object enemy, object[] rootsBuffer, out int outlineChannel);
