// Stands in for the network library YMAOManaged: its enums and the result struct YCPError.
// Several members are spelled more than one way by the callers; the spellings are aliases with equal values.
using System;

namespace YMAOManaged;

public enum UserAwayStatus
{
	UNKNOWN = -1, AVAILABLE = 0, BRB = 1, BUSY = 2, NOTATHOME = 3, NOTATDESK = 4, NOTINOFFICE = 5, ONPHONE = 6,
	ONVACATION = 7, OUTTOLUNCH = 8, STEPPEDOUT = 9, INVISIBLE = 12, CUSTOM = 99, IDLE = 999, OFFLINE = 1000,
	YMAO_USER_AVAILABLE = AVAILABLE, STATUS_AVAILABLE = AVAILABLE, UAS_AVAILABLE = AVAILABLE,
	STATUS_CUSTOM = CUSTOM, UAS_CUSTOM = CUSTOM, UAS_INVISIBLE = INVISIBLE, WENT_IDLE = IDLE,
}

public enum CustomAwayStatus { AVAILABLE = 0, BUSY = 1, OFFLINE = 2 }

public enum CustomStatusLinkType { NONE = 0, URLTYPE = 1 }

[Flags]
public enum Capabilities : ulong { YCAP_RTF_REPLY = 0x1, YCAP_BUZZ_SEND = 0x2, CAPABILITY_MOBILE = 0x4 }

public enum StealthSetting { DEFAULT = 0, PERM_OFFLINE = 1, TEMP_OFFLINE = 2 }

public enum DisplayType
{
	DISP_INVALID = -1, DISPLAY_NONE = 0, DISPLAY_AVATAR = 1, DISPLAY_IMAGE = 2,
	DisplayType_NONE = DISPLAY_NONE, DisplayType_AVATAR = DISPLAY_AVATAR, DisplayType_CUSTOM = DISPLAY_IMAGE,
}

public enum ChannelState { kInactive = 0, Opened = 1, Connected = 2, Closed = 3, kClosed = Closed }

public enum YCPErrorCode
{
	YCPERROR_NO_ERROR = 0, Success = 0, YCP_ERROR_NONE = 0,
	YCPERROR_USER_IS_NULL = 1, NO_ERROR_PROVIDER_OR_CAPABILITY = 2, YCPERROR_FAILED = 3, YCPERROR_NOT_LOGGED_IN = 4,
}

public enum InviteSessionState
{
	Idle = 0, AGENT_STATE_TRYING, AGENT_STATE_RINGING, AGENT_STATE_CONNECTED, AGENT_STATE_COMPLETED,
	AGENT_STATE_FAILED, Declined, Canceled, Aborted,
}

public enum InviteMessageType { Invite = 0, X_YIM_VOICECHAT_INVITE_INVITE = Invite }

// Result of a call; the zero value means success. errorString is a resource key.
public struct YCPError
{
	public YCPErrorCode errorCode;
	public string errorString;
	public bool Succeeded() => errorCode == YCPErrorCode.YCPERROR_NO_ERROR;
	internal static YCPError Fail(YCPErrorCode code, string text) { return new YCPError { errorCode = code, errorString = text }; }
	internal static readonly YCPError Ok = default(YCPError);
	internal static YCPError NotIn => Fail(YCPErrorCode.YCPERROR_NOT_LOGGED_IN, "YMAO.NotLoggedIn");
}
