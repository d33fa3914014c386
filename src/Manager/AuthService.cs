using System;
using Zalvenia.Teltatix;
using Zalvenia.Teltatix.Data;
using Zalvenia.Teltatix.Log;
using Zalvenia.Teltatix.View;
using System.Collections;
using System.IO;
using System.Text;
using System.Net;
using LitJson;
using UnityEditor;
using UnityEngine;

namespace Zalvenia.Teltatix.Manager
{
	/// <summary>
	/// Reply shape whose InvalidToken is true when error_code is non-zero or code equals 20005;
	/// error_code 0 with code 0 gives false.
	/// </summary>
	[System.Serializable]
	public class ServerMsg
	{
		public int error_code;
		public string message;
		public int code;

		public bool InvalidToken
		{
			get { return error_code != 0 || code == 20005; }
		}
	}

	class AuthService : IAuthService, IManager, IDisposable
	{
		public event OnAuthUpdateHandler OnAuthUpdate;

		public UserAuth UserAuth { get; private set; }

		private bool IsExternalUser
		{
			// Tokens with the "teltatix-" prefix mark external users; a null UserAuth or token gives
			// false.
			get { return UserAuth?.access_token?.StartsWith("teltatix-") == true; }
		}

		private readonly Zalvenia.Teltatix.Log.ILogger _logger = Zalvenia.Teltatix.Log.Logger.Get<AuthService>();
		private HttpListener _listener;

		/// <summary>
		/// EditorPrefs key that holds the serialized UserAuth between editor sessions; OnAuth
		/// writes it, and Logout or a failed fresh OnAuth deletes it.
		/// </summary>
		private const string Key = "teltatix.auth_data";

		/// <summary>
		/// Port the listener serves, chosen in StartWebServer and passed to the login page by
		/// Start.
		/// </summary>
		private int _port;

		/// <summary>
		/// Scheme and authority of the auth_complete URL; posted bodies are accepted only from this
		/// Origin, and the value is echoed in Access-Control-Allow-Origin.
		/// </summary>
		private string _callbackOrigin;

		public void Init()
		{
			// Stored auth is applied with updateStorage false, so its startTime is not rewritten
			// and a record without an access_token is dropped.
			var storedValue = EditorPrefs.GetString(Key);
			if (!string.IsNullOrEmpty(storedValue))
				OnAuth(storedValue, false);
			StartWebServer();
		}

		private void LaunchWebBrowser(int localPort, string redirectUrl)
		{
			var uri = SyroTia.GetAPI($"login?redirect_uri={redirectUrl}&port={localPort}");
			Application.OpenURL(uri);
		}

		private void StartWebServer()
		{
			// GetUsablePort binds to port 0 so the OS assigns a free port, then releases it for
			// the HttpListener to take.
			_port = GetUsablePort();
			_callbackOrigin = new Uri(SyroTia.GetAPI("auth_complete")).GetLeftPart(UriPartial.Authority);
			_listener = new HttpListener();
			_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", _port));
			_listener.Start();
			// Only one asynchronous accept starts here; GetContextCallBack queues each following
			// one, so requests keep being served.
			_listener.BeginGetContext(GetContextCallBack, _listener);
			_logger.Info($"StartWebServer at port : {_port}");
		}

		public void Start()
		{
			var url = SyroTia.GetAPI("auth_complete");
			// Relies on _port from Init; before Init runs it is still 0.
			LaunchWebBrowser(_port, url);
		}

		private bool _isRefreshing;

		public IPromise<string> GetNewToken()
		{
			return Promise.Wrap<string>(GetNewTokenImpl);
		}

		private IEnumerator GetNewTokenImpl(IValueSetter<string> vs)
		{
			// The value starts empty, so callers get an empty string when there is no user or the
			// refresh does not succeed.
			vs.Value = string.Empty;
			if (UserAuth == null) yield break;
			var req = SyroTia.RequestManager.Get(SyroTia.GetAPI($"refresh_token?refresh_token={UserAuth.refresh_token}"));
			// While this flag is set, GetTokenImpl returns the current token instead of starting a
			// second refresh; the finally block clears it once the response is handled.
			_isRefreshing = true;
			yield return req.Wait();

			try
			{
				// An invalid token logs out first, which clears the stored auth, and then offers a
				// dialog whose Login choice starts a new browser login.
				if (req.IsInvalidToken)
				{
					Logout();
					var content = "身份信息过期，请重新登录！";
					if (EditorUtility.DisplayDialog("TELTATIX", content, "Login", "Cancel"))
					{
						Start();
					}
				}
				else if (req.IsError)
				{
					_logger.Error(req.Error);
				}
				else
				{
					// The refresh response does not carry open_id or teltatix_token, so they are
					// copied over from the previous auth.
					var openId = UserAuth?.open_id;
					var teltatixToken = UserAuth?.teltatix_token;
					var refreshed = req.Json<UserAuth>();
					refreshed.open_id = openId;
					refreshed.teltatix_token = teltatixToken;
					var json = JsonMapper.ToJson(refreshed);
					// Passing updateStorage true gives the refreshed auth a new startTime and
					// replaces the EditorPrefs record before the new token is handed back.
					OnAuth(json, true);
					vs.Value = UserAuth.access_token;
				}
			}
			catch (Exception e)
			{
				_logger.Exception(e);
			}
			finally
			{
				_isRefreshing = false;
			}
		}

		public IPromise<string> GetToken()
		{
			return Promise.Wrap<string>(GetTokenImpl);
		}

		private IEnumerator GetTokenImpl(IValueSetter<string> sv)
		{
			sv.Value = string.Empty;
			if (UserAuth == null) yield break;
			// When ExpiresIn is false, a refresh runs and its result is returned; during a refresh
			// already in progress, the current access_token is returned without waiting.
			if (!UserAuth.ExpiresIn && !_isRefreshing)
			{
				var newTokenReq = GetNewToken();
				yield return newTokenReq;
				sv.Value = newTokenReq.Value;
				yield break;
			}

			sv.Value = UserAuth.access_token;
		}

		private int GetUsablePort()
		{
			var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
			l.Start();
			var port = ((System.Net.IPEndPoint) l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		private void Stop()
		{
			if(_listener != null) _listener.Stop();
			_listener = null;
		}

		private void GetContextCallBack(IAsyncResult ar)
		{
			try
			{
				// A null _listener ends the callback without accepting again.
				if (_listener == null)
					return;
				var context = _listener.EndGetContext(ar);
				// The next accept is queued before this request is handled, so a request that
				// throws later does not stop the listener.
				_listener.BeginGetContext(GetContextCallBack, _listener);
				HttpListenerRequest request = context.Request;
				using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
				{
					var origin = request.Headers["Origin"];
					// Only JSON bodies whose Origin header matches _callbackOrigin, compared
					// case-insensitively, are treated as auth; other requests, such as CORS
					// preflight OPTIONS, still get the reply below.
					if (request.ContentType == "application/json" &&
						string.Equals(origin, _callbackOrigin, StringComparison.OrdinalIgnoreCase))
					{
						var body = reader.ReadToEnd();
						_logger.Info($"Http request body length: {body.Length}");
						// HttpListener callbacks run off the main thread, so OnAuth, which uses
						// EditorPrefs and raises events, is queued onto the Unity thread.
						SyroTia.UnityThreadRunner.Run(() => OnAuth(body, true));
					}
				}

				HttpListenerResponse response = context.Response;
				// Every request, accepted or not, gets CORS headers and the fixed body { "code": 0
				// }.
				response.Headers.Add("Access-Control-Allow-Methods", "OPTIONS,POST,GET");
				response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
				response.Headers.Add("Access-Control-Allow-Origin", _callbackOrigin);
				var buffer = Encoding.UTF8.GetBytes("{ \"code\": 0 }");
				response.ContentEncoding = Encoding.UTF8;
				response.ContentLength64 = buffer.Length;
				response.Close(buffer, true);
			}
			catch (Exception e)
			{
				_logger.Exception(e);
			}
		}

		private void OnAuth(string json, bool updateStorage)
		{
			try
			{
				// If parsing throws, UserAuth keeps its previous value and no update is fired.
				UserAuth = JsonMapper.ToObject<UserAuth>(json);
				// Only fresh auth from the listener or a refresh is stamped and stored, and
				// EditorPrefs keeps the re-serialized JSON, not the incoming body.
				if (updateStorage)
				{
					UserAuth.startTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					json = JsonMapper.ToJson(UserAuth);
					EditorPrefs.SetString(Key, json);
				}
				else
				{
					if (string.IsNullOrEmpty(UserAuth.access_token))
					{
						UserAuth = null;
					}
				}

				FireUpdate();
			}
			catch (Exception e)
			{
				_logger.Error("OnAuth Error!");
				_logger.Exception(e);
				// A bad fresh record also removes the stored one, while a bad stored record loaded
				// by Init stays in EditorPrefs.
				if(updateStorage) EditorPrefs.DeleteKey(Key);
			}
		}

		private void FireUpdate()
		{
			// OnAuthUpdate subscribers run before the core event, which carries the auth as JSON,
			// or null after logout or an empty stored token.
			OnAuthUpdate?.Invoke();

			var userAuth = UserAuth == null ? null : JsonMapper.ToJson(UserAuth);
			Zalvenia.Teltatix.Core.ShellManager.EventDispatcher.Dispatch(CoreEvents.OnAuthUpdate, userAuth);
		}

		public void Dispose()
		{
			if (_listener != null)
				_listener.Close();
		}

		public void Logout()
		{
			UserAuth = null;
			EditorPrefs.DeleteKey(Key);
			FireUpdate();
		}

		/// <summary>
		/// Body of the POST to the permission endpoint; projectId is the open project's
		/// Application.identifier.
		/// </summary>
		[System.Serializable]
		class ApplyData
		{
			public string tool;
			public string tag;
			public string version;
			public string projectId;
			public string reason;
		}

		public void ApplyPermission(ZalveniaPluginVersion pluginVersion)
		{
			// Runs as a coroutine because the flow waits on a dialog and then on a web request.
			this.StartCoroutine(ApplyPermissionProject(pluginVersion));
		}
			
		private IEnumerator ApplyPermissionProject(ZalveniaPluginVersion pluginVersion)
		{
			var dialog = InputDialog.Show($"申请权限({pluginVersion.name} - {pluginVersion.tag})", "请输入申请理由", "");
			// Polls once per step until the input dialog closes; Cancel ends the flow without
			// sending anything.
			while (!dialog.Done)
				yield return null;
			if (dialog.State == InputDialogState.Cancel)
				yield break;
			ApplyData data = new ApplyData()
			{
				tool = pluginVersion.name,
				tag = pluginVersion.tag,
				version = pluginVersion.version,
				projectId = Application.identifier,
				reason = dialog.Input
			};
			string url = SyroTia.GetAPI("permission");
			
			
				var req = SyroTia.RequestManager.Post(url, JsonMapper.ToJson(data));
				yield return req.Wait();
				if (req.IsError)
				{
					EditorUtility.DisplayDialog("TELTATIX", $"请求失败: {req.Error}", "Ok");
					yield break;
				}
				EditorUtility.DisplayDialog("TELTATIX", "请求成功，请等待管理员审核", "Ok");
				// Reload runs only after success; a failed request shows the error and stops.
				SyroTia.Reload();
		}

		private IEnumerator ApplyPermissionImpl(ZalveniaPluginVersion pluginVersion)
		{
			var tokenReq = GetToken();
			yield return tokenReq;
			string token = tokenReq.Value;
			string url = SyroTia.GetAPI(
				string.Format("permission?tool={0}&version={1}&tag={2}&token={3}",
					pluginVersion.name,
					pluginVersion.version,
					pluginVersion.tag,
					token
				));
			if (IsExternalUser)
			{
				var req = SyroTia.RequestManager.Get(url);
				yield return req.Wait();
				EditorUtility.DisplayDialog("TELTATIX", req.IsError ? $"请求失败: {req.Error}" : "请求成功，请等待管理员审核", "Ok");
			}
			else
			{
				Application.OpenURL(url);
			}
		}
	}
}
