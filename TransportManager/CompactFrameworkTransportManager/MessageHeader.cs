/*
 * Log message categories; ConfigParser logs its caught exceptions as ERROR.
 */
namespace CompactFrameworkTransportManager {

	public enum MessageHeader : int
	{
		ERROR = 0,
		TRACE = 1,
		TEST = 2,
		MODEM = 3,
		MESSAGE = 4,
		STATUS = 5,
		TRANSFER = 6
	}
}
