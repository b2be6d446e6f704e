/*
 * Talks to a license server to register, unregister and fetch extra info, and keeps and checks the
 * resulting license on disk. Each server call runs the same path: get the server's RSA public key,
 * make a random 16-character AES session key, AES-encrypt a JSON payload with it, RSA-encrypt that
 * key, POST both, then decrypt the reply's data field with the same session key. The stored
 * license is encrypted with a key built from this machine's hardware ID and the serial number.
 * Validity comes from the expiry inside it, -1 meaning none, and async results come back through
 * events raised inside the started tasks.
 */
using DeviceId;
using DeviceId.Encoders;
using DeviceId.Formatters;
using EasyHttp.Http;
using CyraZo.Data;
using CyraZo.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyraZo.IO;

namespace CyraZo
{
    public class AuthorizationHandler
    {
        /// <summary>
        /// Sent as productId in the register payload.
        /// </summary>
        public const string ProductId = "YOUR_PRODUCT_ID";

        /// <summary>
        /// Set the first time GetExpiredMilliseconds tries its re-register path and never cleared,
        /// so each handler instance starts at most one automatic BeginRegister.
        /// </summary>
        private bool lockRegisterAgain;

        public event OnRegisterResultEvent? OnRegisterResult;
        public event OnRegisterResultEvent? OnUnRegisterResult;
        public event OnAdditionalInfoEvent? OnAdditionalInfo;

        /// <summary>
        /// Once set by AbortAllTask, each task returns without raising an event when it reaches one
        /// of its cancel checks.
        /// </summary>
        private bool isCancel { get; set; }

        /// <summary>
        /// Endpoints are built from api_url on each access.
        /// </summary>
        private string ApiPubKey => $"{api_url}/apiv12_pub_keys";
        private string ApiRegister => $"{api_url}/apiv12_register";
        private string ApiRemoveAuth => $"{api_url}/apiv12_removeAuthorization";
        private string ApiGetAdditionalInfo => $"{api_url}/apiv12_additionalinfo";

        /// <summary>
        /// Only key, the base64 public key, is read from this response.
        /// </summary>
        private class GetApiKeyPack
        {
            public string? hashKey;
            public bool update;
            public string key;
        }

        /// <summary>
        /// License content: expired is a Unix time in milliseconds, or -1 for a license without
        /// expiry; token is sent back to the server when unregistering.
        /// </summary>
        private class RegisterPack
        {
            public string token;
            public long expired;
            public long activeTime;
        }

        private class AdditionalInfoPack
        {
            public string brandLogo;
            public string brandText;
        }

        /// <summary>
        /// Filled from a non-OK register response before OnRegisterResult(false) is raised, so
        /// handlers can read it; null when that body does not deserialize.
        /// </summary>
        public RegisterResultError LastRegisterError {get; private set;}

        /// <summary>
        /// Only OnRegisterResult is cleared; OnUnRegisterResult and OnAdditionalInfo handlers stay
        /// attached, and the cancel flag stops a task only at its checks.
        /// </summary>
        public void AbortAllTask()
        {
            this.isCancel = true;
            OnRegisterResult = null;
        }

        /// <summary>
        /// Hashes the processor ID and motherboard serial number with SHA-256 and encodes the hash
        /// as base64url, giving an ID that stays the same on one machine; the license key depends
        /// on it, so a license file copied to other hardware does not decrypt.
        /// </summary>
        public string GetDeviceId()
        {
            var deviceId = new DeviceIdBuilder()
                .AddProcessorId()
                .AddMotherboardSerialNumber()
                .UseFormatter(new HashDeviceIdFormatter(SHA256.Create, new Base64UrlByteArrayEncoder()));
            return deviceId.ToString();
        }

        /// <summary>
        /// Everything runs in one task inside a try, so any failure, including a local license that
        /// cannot be read, ends in OnUnRegisterResult(false); past the public-key step the handler
        /// is cleared after raising, making it one-shot.
        /// </summary>
        public void BeginUnRegister()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var cli = new HttpClient();
                    var response = cli.Get(ApiPubKey);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // Pub key error, force reject register
                        OnUnRegisterResult?.Invoke(false);
                        return;
                    }

                    if (isCancel) return;

                    var apiKeyPack = response.StaticBody<GetApiKeyPack>();
                    var apiKey = apiKeyPack.key;
                    // The 32 hex digits of a fresh GUID are cut to 16 characters, giving a 16-byte
                    // AES-128 session key used for both the request and the reply.
                    var aesKey = Guid.NewGuid().ToString("N").Substring(0, 16).ToString();
                    var sn = ReadSerialNumber();
                    var token = GetCert().token;

                    // The field named expired carries the current UTC time in milliseconds, not
                    // the license expiry.
                    var checkData = new { sn, token, expired = DateTime.UtcNow.ToUnixTimeMilliseconds() };
                    var encryptData = DataEncrypt(JsonConvert.SerializeObject(checkData), aesKey);
                    var encryptKey = AesKeyEncrypt(aesKey, apiKey);

                    var requestData = new { data = encryptData, key = encryptKey };

                    response = cli.Post(ApiRemoveAuth, JsonConvert.SerializeObject(requestData), "application/json");
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Success
                        var responseJson = response.RawText;
                        if (responseJson != null)
                        {
                            var responseJsonObject = JsonConvert.DeserializeObject<JObject>(responseJson);
                            var responseData = responseJsonObject?["data"]?.Value<string>();
                            // Counts as success only when the reply decrypts with this request's
                            // session key and holds result true; then the local files are removed
                            // before the event is raised.
                            var remoteResultJsonStr = JsonConvert.DeserializeObject(DataDecrypt(responseData, aesKey));
                            JObject remoteResultJsonObject = remoteResultJsonStr as JObject;
                            if (remoteResultJsonObject != null)
                            {
                                var result = remoteResultJsonObject["result"]?.Value<bool>() ?? false;
                                if (result)
                                {
                                    // remove auth files
                                    RemoveAuthFilesDirectly();

                                    OnUnRegisterResult?.Invoke(result);
                                    OnUnRegisterResult = null;
                                    return;
                                }

                            }

                        }
                    }
                    // On fail
                    OnUnRegisterResult?.Invoke(false);
                    OnUnRegisterResult = null;
                }
                catch
                {
                    OnUnRegisterResult?.Invoke(false);
                    OnUnRegisterResult = null;
                }
            });
        }

        /// <summary>
        /// Sends the serial number with this machine's hardware ID; on success the returned license
        /// is stored locally, and the result raised is the local validity check, not the server's
        /// status.
        /// </summary>
        public void BeginRegister(string sn)
        {
            Task.Factory.StartNew(() =>
            {
                var cli = new HttpClient();
                var response = cli.Get(ApiPubKey);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Pub key error, force reject register
                    OnRegisterResult?.Invoke(false);
                    return;
                }

                if (isCancel) return;

                var apiKeyPack = response.StaticBody<GetApiKeyPack>();
                var apiKey = apiKeyPack.key;
                var aesKey = Guid.NewGuid().ToString("N").Substring(0, 16).ToString();
                var hardwareId = GetDeviceId();

                var checkData = new {sn, hardwareId, productId = ProductId, expired = DateTime.UtcNow.ToUnixTimeMilliseconds()};
                var encryptData = DataEncrypt(JsonConvert.SerializeObject(checkData), aesKey);
                var encryptKey = AesKeyEncrypt(aesKey, apiKey);

                var requestData = new {data = encryptData, key = encryptKey};

                response = cli.Post(ApiRegister, JsonConvert.SerializeObject(requestData), "application/json");
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (!string.IsNullOrEmpty(response.RawText))
                    {
                        var jsonObject = JsonConvert.DeserializeObject<JObject>(response.RawText);
                        var code = jsonObject?["code"]?.Value<int>();
                        // These error codes also delete the local license and serial number files
                        // before the failure is reported.
                        if (code == -2 || code == -3 || code == -4)
                        {
                            // Remove license files
                            RemoveAuthFilesDirectly();
                        }

                        try
                        {
                            LastRegisterError = JsonConvert.DeserializeObject<RegisterResultError>(response.RawText);
                        }
                        catch
                        {
                            LastRegisterError = null;
                        }
                    }

                    OnRegisterResult?.Invoke(false);
                    return;

                }

                if (isCancel) return;
                

                // A 200 reply without a string data field is still a failure.
                var responseJson = JsonConvert.DeserializeObject<JObject>(response.RawText);

                if (!responseJson.ContainsKey("data"))
                {
                    OnRegisterResult?.Invoke(false);
                    return;
                }

                var responseDataValue = responseJson["data"]?.Value<string>();

                if (responseDataValue == null)
                {
                    OnRegisterResult?.Invoke(false);
                    return;
                }

                // The decrypted license is re-encrypted under the device key and written before
                // the serial number file; SaveCert takes sn directly because sn.dat is not written
                // yet.
                var payload = JsonConvert.DeserializeObject<RegisterPack>(DataDecrypt(responseDataValue, aesKey));
                SaveCert(payload, sn);
                SaveSerialNumber(sn);

                // Re-reads both files, so a save that failed silently shows up here as false.
                var activateResult = CheckAuthorizationValid();

                if (isCancel) return;
                OnRegisterResult?.Invoke(activateResult);
            });
        }

        public void BeginGetAdditionalInfo()
        {
            // Serial, token and device ID are read on the calling thread before the task starts.
            var sn = GetSn();
            var token = GetCertToken();
            var deviceId = GetDeviceId();

            var task = Task.Factory.StartNew(() =>
            {
                var cli = new HttpClient();
                var response = cli.Get(ApiPubKey);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Pub key error, force reject register
                    OnRegisterResult?.Invoke(false);
                    return;
                }

                if (isCancel) return;

                var apiKeyPack = response.StaticBody<GetApiKeyPack>();
                var apiKey = apiKeyPack.key;
                var aesKey = Guid.NewGuid().ToString("N").Substring(0, 16).ToString();

                var checkData = new { sn, hardwareId = deviceId, token };
                var encryptData = DataEncrypt(JsonConvert.SerializeObject(checkData), aesKey);
                var encryptKey = AesKeyEncrypt(aesKey, apiKey);

                var requestData = new { data = encryptData, key = encryptKey };

                response = cli.Post(ApiGetAdditionalInfo, JsonConvert.SerializeObject(requestData), "application/json");
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Error
                    OnAdditionalInfo?.Invoke(false, null);
                    return;
                }

                if (isCancel) return;


                try
                {
                    var responseJson = JsonConvert.DeserializeObject<JObject>(response.RawText);

                    if (!responseJson.ContainsKey("data"))
                    {
                        OnAdditionalInfo?.Invoke(false, null);
                        return;
                    }

                    var responseDataValue = responseJson["data"]?.Value<string>();

                    if (responseDataValue == null)
                    {
                        OnAdditionalInfo?.Invoke(false, null);
                        return;
                    }

                    var json = DataDecrypt(responseDataValue, aesKey);

                    if (isCancel) return;

                    // Handlers receive the decrypted JSON text as is and parse it themselves.
                    OnAdditionalInfo?.Invoke(true, json);
                }
                catch
                {
                    OnAdditionalInfo?.Invoke(false, null);
                }
            });

        }

        public string GetSn()
        {
            return ReadSerialNumber();
        }

        public string GetCertToken()
        {
            return GetCert()?.token;
        }

        /// <summary>
        /// Uppercases hardware ID plus serial before hashing, so the serial's case does not matter,
        /// then writes the 16-byte MD5 as 32 lowercase hex characters; as UTF-8 those make a
        /// 32-byte AES-256 key for DataEncrypt and DataDecrypt.
        /// </summary>
        private string GetCertKey(string hardwareId, string sn)
        {
            var text = hardwareId + sn;

            var md5 = new MD5CryptoServiceProvider();
            var converter = new ASCIIEncoding();
            var result = md5.ComputeHash(converter.GetBytes(text.ToUpper()));
            var sBuilder = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                sBuilder.Append(result[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Returns null on any failure, including a missing serial or license file, or a license
        /// that does not decrypt with this machine's key.
        /// </summary>
        private RegisterPack? GetCert()
        {
            try
            {
                var sn = GetSn();
                var key = GetCertKey(GetDeviceId(), sn);

                var enc = ReadLicenseFile();

                return JsonConvert.DeserializeObject<RegisterPack>(DataDecrypt(enc, key));
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private void SaveCert(RegisterPack pack, string sn)
        {
            var key = GetCertKey(GetDeviceId(), sn);

            var plainJson = JsonConvert.SerializeObject(pack);

            var enc = DataEncrypt(plainJson, key);

            SaveLicenseFile(enc);
        }

        /// <summary>
        /// Returns the license expiry in Unix milliseconds, -1 for no expiry, and 0 when the
        /// serial, the license file or its decryption is missing, which RemainMilliseconds then
        /// treats as already expired.
        /// </summary>
        public long GetExpiredMilliseconds()
        {
            try
            {
                var sn = ReadSerialNumber();
                if (sn == null) return 0L;

                var key = GetCertKey(GetDeviceId(), sn);

                var enc = ReadLicenseFile();
                if (enc == null) return 0L;

                var plainJson = DataDecrypt(enc, key);

                if (string.IsNullOrEmpty(plainJson))
                {
                    // decrypt error, check sn file and auth file is convert to computer or not
                    if (!lockRegisterAgain)
                    {
                        lockRegisterAgain = true;
                        // A license that decrypts with the serial number itself as key starts one
                        // registration with that serial; 0 is returned meanwhile, so the license
                        // reads as invalid until that registration saves a new one.
                        if (!string.IsNullOrEmpty(DataDecrypt(enc, sn)))
                        {
                            BeginRegister(sn);
                            return 0L;
                        }
                    }

                    return 0L;
                }

                var license = JsonConvert.DeserializeObject<RegisterPack>(plainJson);

                if (license.expired == -1)
                    return -1;

                return license.expired;
            }
            catch(Exception ex)
            {
                return 0L;
            }
        }

        /// <summary>
        /// Maps expiry to time left: -1 passes through, a past or 0 expiry gives 0, otherwise the
        /// difference, e.g. expiry 1,000,000 at now 400,000 gives 600,000.
        /// </summary>
        private long RemainMilliseconds()
        {
            try
            {
                var expired = GetExpiredMilliseconds();
                if (expired == -1)
                    return -1;

                var now = DateTime.UtcNow.ToUnixTimeMilliseconds();
                if (expired < now) return 0;
                
                return expired - now;
            }
            catch(Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Whole days only: 36 hours left gives 1, anything under 24 hours gives 0, and -1 still
        /// means no expiry.
        /// </summary>
        public int GetRemainDays()
        {
            var remainMilliseconds = RemainMilliseconds();
            if (remainMilliseconds == -1)
                return -1;

            var remainSpan = TimeSpan.FromMilliseconds(remainMilliseconds);
            return remainSpan.Days;
        }

        /// <summary>
        /// Valid when the license has no expiry (-1) or any time is left; 0, from an expired or
        /// unreadable license, is invalid.
        /// </summary>
        public bool CheckAuthorizationValid()
        {
            try
            {
                var remainExpiredMilliseconds = RemainMilliseconds();
                if (remainExpiredMilliseconds < -1)
                    return false;
                
                return remainExpiredMilliseconds != 0L;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// AES in ECB mode with PKCS7 padding and base64 output; ECB uses no IV, so the zero array
        /// has no effect. The key is the UTF-8 bytes of aesKey and must be 16, 24 or 32 bytes long,
        /// as both key sources in this class give.
        /// </summary>
        public string DataEncrypt(string data, string aesKey)
        {
            Aes aesAlg = Aes.Create();
            aesAlg.Padding = PaddingMode.PKCS7;
            aesAlg.Mode = CipherMode.ECB;
            var key = Encoding.UTF8.GetBytes(aesKey);
            var iv = new byte[16];
            var ecryptor = aesAlg.CreateEncryptor(key, iv);
            var encryptData = Encoding.UTF8.GetBytes(data);
            var base64Data = Convert.ToBase64String(ecryptor.TransformFinalBlock(encryptData, 0, encryptData.Length));
            return base64Data;
        }

        /// <summary>
        /// Inverse of DataEncrypt; any failure, such as null or non-base64 input, a wrong key
        /// length or a padding check failing under a wrong key, returns null, which callers use as
        /// the decrypt-failed signal.
        /// </summary>
        public string? DataDecrypt(string encData, string aesKey)
        {
            try
            {
                Aes aesAlg = Aes.Create();
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.Mode = CipherMode.ECB;
                var key = Encoding.UTF8.GetBytes(aesKey);
                var iv = new byte[16];
                var decryptor = aesAlg.CreateDecryptor(key, iv);
                var encryptBytes = Convert.FromBase64String(encData);
                var plainBytes = decryptor.TransformFinalBlock(encryptBytes, 0, encryptBytes.Length);
                var plainText = Encoding.UTF8.GetString(plainBytes);
                return plainText;

            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the server's base64 DER public key with BouncyCastle, moves it into a .NET RSA
        /// provider through its XML form, and encrypts the session key's ASCII bytes with PKCS#1
        /// v1.5 padding (fOAEP false), returning base64.
        /// </summary>
        public string AesKeyEncrypt(string aesKey, string rsaPubKey)
        {
            var data = Encoding.ASCII.GetBytes(aesKey);

            var csp = new CspParameters();
            csp.ProviderType = 1;

            using var rsa = new RSACryptoServiceProvider(csp);
            var pubKey = PublicKeyFactory.CreateKey(Convert.FromBase64String(rsaPubKey));

            rsaPubKey = DotNetUtilities.ToRSA((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)pubKey)
                                          .ToXmlString(false);
            rsa.FromXmlString(rsaPubKey);
            byte[] encryptedText = rsa.Encrypt(data, false);
            rsa.PersistKeyInCsp = false;
            return Convert.ToBase64String(encryptedText);
        }

        public string AesKeyDecrypt(string aesKey, string rsaPriKey, Encoding encoding)
        {
            var data = Encoding.ASCII.GetBytes(aesKey);

            var csp = new CspParameters();
            csp.ProviderType = 1;

            using var rsa = new RSACryptoServiceProvider(csp);

            var priKey = PublicKeyFactory.CreateKey(Convert.FromBase64String(rsaPriKey));

            rsaPriKey = DotNetUtilities.ToRSA((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)priKey)
                                         .ToXmlString(false);
            rsa.FromXmlString(rsaPriKey);
            byte[] cipher = rsa.Decrypt(data, false);
            rsa.PersistKeyInCsp = false;
            return encoding.GetString(cipher);
        }
        
        /// <summary>
        /// Authorization type
        /// endless: An endless authorization
        /// online: Register a permanent authorization
        /// limit: A time limited authorization
        /// </summary>
        public string? GetCertType()
        {
            // Answers only for a valid license, null otherwise or on any decrypt or parse failure;
            // a license JSON without a type field counts as online.
            if (!CheckAuthorizationValid())
                return null;

            try
            {
                var enc = ReadLicenseFile();
                var key = GetCertKey(GetDeviceId(), GetSn());
                var dec = DataDecrypt(enc, key);

                var licenseJson = JsonConvert.DeserializeObject<JObject>(dec);

                if (licenseJson == null)
                    return null;

                return licenseJson["type"]?.Value<string>() ?? "online";
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// licenseData is stored verbatim, so it must already be encrypted with this machine's
        /// device key for the final check to pass.
        /// </summary>
        public bool SaveOfflineCert(string licenseData, string sn)
        {
            SaveLicenseFile(licenseData);
            SaveSerialNumber(sn);
            return CheckAuthorizationValid();
        }

        /// <summary>
        /// The environment variable, when set, overrides the default server address.
        /// </summary>
        private string api_url = Environment.GetEnvironmentVariable("CYRAZO_LICENSE_API") ?? "https://license-api.example";
        
        private string _lic_folderName = "bratezo";


        /// <summary>
        /// The old file is deleted before writing; errors are swallowed, so callers cannot tell
        /// whether the serial was written.
        /// </summary>
        private void SaveSerialNumber(string sn)
        {
            try
            {
                var fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EvraDor", this._lic_folderName);
                if (!Directory.Exists(fileDir))
                    Directory.CreateDirectory(fileDir);

                var filePath = Path.Combine(fileDir, "sn.dat");

                if (File.Exists(filePath))
                    File.Delete(filePath);

                File.WriteAllText(filePath, sn, Encoding.UTF8);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns null when sn.dat is absent but an empty string when reading throws; the license
        /// folder is created as a side effect.
        /// </summary>
        private string? ReadSerialNumber()
        {
            try
            {
                var fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EvraDor", this._lic_folderName);
                if (!Directory.Exists(fileDir))
                    Directory.CreateDirectory(fileDir);

                var filePath = Path.Combine(fileDir, "sn.dat");
                if (!File.Exists(filePath))
                    return null;

                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private void SaveLicenseFile(string licenseData)
        {
            try
            {
                var fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EvraDor", this._lic_folderName);
                if (!Directory.Exists(fileDir))
                    Directory.CreateDirectory(fileDir);

                var filePath = Path.Combine(fileDir, "license.lic");
                if (File.Exists(filePath))
                    File.Delete(filePath);

                File.WriteAllText(filePath, licenseData, Encoding.UTF8);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Same null-versus-empty rule as ReadSerialNumber: null when license.lic is absent, an
        /// empty string when reading throws.
        /// </summary>
        private string? ReadLicenseFile()
        {
            try
            {
                var fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EvraDor", this._lic_folderName);
                if (!Directory.Exists(fileDir))
                    Directory.CreateDirectory(fileDir);

                var filePath = Path.Combine(fileDir, "license.lic");
                if (!File.Exists(filePath))
                    return null;

                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// No catch here, so I/O errors reach the caller; File.Delete ignores a missing file but
        /// throws if the folder itself is missing.
        /// </summary>
        public void RemoveAuthFilesDirectly()
        {
            var fileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EvraDor", this._lic_folderName);
            var licenseFile = Path.Combine(fileDir, "license.lic");
            var snFile = Path.Combine(fileDir, "sn.dat");

            // remove additionalInfo
            ConfigIO.RemoveAdditionalInfo();

            // remove auth files
            File.Delete(licenseFile);
            File.Delete(snFile);
        }
    }
}
