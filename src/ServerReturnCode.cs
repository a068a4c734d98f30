/// <summary>
/// Status codes grouped by hundreds: 1xx for external service and purchase errors, 200 for OK, 3xx
/// for session and data problems, 4xx for missing request parts or not found, and 5xx for server
/// failures. Every value is explicit, so each member casts directly to its number.
/// </summary>
public enum ServerReturnCode
{
	FACEBOOK_COMMUNICATION_ERROR	= 100,
	OAUTH_EXCEPTION					= 101,
	PURCHASE_VERIFICATION_ERROR		= 102,
	PURCHASE_VERIFICATION_FAILED	= 103,
	MOBAGE_COMMUNICATION_ERROR		= 104,
	FACEBOOK_OAUTH_EXCEPTION		= 105,
	OK								= 200,
	INVALID_SESSION					= 300,
	SESSION_EXPIRED					= 301,
	DATA_MISMATCH					= 302,
	UNKNOWN_DEVICE					= 303,
	INVALID_MATCHMAKING_PARAMETERS	= 304,
	FACEBOOK_ID_ALREADY_SET			= 305,
	DEPRECATED_VERSION				= 306, 
	MALFORMED_DATA					= 307, 
	STALE_API_VERSION				= 308, 
	CONFIGURATION_ERROR				= 309, 
	MISSING_AUTH					= 400,
	MISSING_USER_ID					= 401,
	MISSING_POST_DATA				= 402,
	MISSING_GET_PARAMETERS			= 403,
	NOT_FOUND						= 404,
	MISSING_SESSION_ID				= 405,
	SERVICE_UNAVAILABLE				= 500,
	SERVER_EXCEPTION				= 501,
	SERVER_ERROR					= 502
}
