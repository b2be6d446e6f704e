using CyraZo.DeviceIO;
using CyraZo.Exceptions;
using CyraZo.Excellons;
using CyraZo.HeidenhainProgram;
using CyraZo.NCWork;
using CyraZo.OkumaLanguage;
using CyraZo.Types;
using CyraZo.Extensions;
using CyraZo.Settings;
using CyraZo.UILogUtil;
using CyraZo.Utils;

namespace CyraZo.TransHandlers
{
	public delegate void OnSingleLineReceivedEvent(string line);

	public delegate void OnRawDataReceivedEvent(string data);


    /// <summary>
    /// specialFileName travels with resolveType because the Okuma path can name the received file.
    /// </summary>
    public delegate void OnReceivingCodeCompleteEvent(string code, bool isValid, ResolveType resolveType, string specialFileName);
}
