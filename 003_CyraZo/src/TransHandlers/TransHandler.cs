/*
 * Declares callback signatures for received text lines, raw data, and completed code with its
 * validity and resolve type.
 */
using CyraZo.DeviceIO;
using CyraZo.Types;
using CyraZo.Extensions;

namespace CyraZo.TransHandlers
{
	public delegate void OnSingleLineReceivedEvent(string line);

	public delegate void OnRawDataReceivedEvent(string data);


    public delegate void OnReceivingCodeCompleteEvent(string code, bool isValid, ResolveType resolveType, string specialFileName);
}
