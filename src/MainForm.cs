/*
 * A single-window client switches one scrolling column between a sign-in screen and a dashboard,
 * rebuilding its rows through Reset and Add each time. The constructor reads a saved session to
 * pick the first screen. Signing in stores a token, and dashboard actions use it to call the
 * service, run elevated Core operations and then refresh the account. Three flags coordinate work:
 * busy blocks overlapping button handlers, refreshing blocks overlapping refreshes, and blocked
 * keeps Connect disabled after an exhausted or revoked account.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvroLin {
	sealed class MainForm : Form {
		readonly Color Background = Color.FromArgb(12, 23, 36);
		readonly Color Accent = Color.FromArgb(91, 225, 194);
		readonly TableLayoutPanel body = new TableLayoutPanel();
		/// <summary>
		/// Each screen build reassigns these fields, so fields belonging to the screen not shown
		/// still point at disposed controls.
		/// </summary>
		TextBox username, password;
		Label status, usage, message;
		ComboBox nodes;
		Button login, connect, disconnect, refresh, signout;
		/// <summary>
		/// An empty token means signed out; the timer, the Shown handler and RefreshAccount all
		/// test its length.
		/// </summary>
		string token = "", user = "", activeNode = "";
		bool busy, refreshing, blocked;
		/// <summary>
		/// Only System.Windows.Forms is imported, so this timer ticks on the UI thread and the
		/// flags need no locking.
		/// </summary>
		readonly Timer timer = new Timer { Interval = 15000 };

		public MainForm() {
			Text = "EvroLin";
			Font = new Font("Segoe UI", 10);
			BackColor = Background;
			ForeColor = Color.White;
			MinimumSize = new Size(480, 640);
			Size = new Size(560, 760);
			StartPosition = FormStartPosition.CenterScreen;
			AutoScaleMode = AutoScaleMode.Dpi;

			body.Dock = DockStyle.Fill;
			body.Padding = new Padding(28);
			body.AutoScroll = true;
			body.ColumnCount = 1;
			body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			Controls.Add(body);
			// Ticks are skipped while a button handler runs; RefreshAccount separately ignores a
			// call while another refresh is pending.
			timer.Tick += async delegate { if (!busy && token.Length > 0) await RefreshAccount(); };
			FormClosing += delegate { timer.Stop(); };

			// Any failure reading the saved session falls back to the sign-in screen.
			try {
				var session = Core.Load("session.bin");
				token = Core.S(session, "token");
				user = Core.S(session, "username");
				activeNode = Core.S(session, "node");
			} catch { token = ""; }
			if (token.Length > 0) Dashboard(); else LoginScreen();
			Shown += async delegate {
				if (token.Length > 0) await RefreshAccount();
			};
		}

		/// <summary>
		/// Disposes every current row and restarts the row count at zero, so the following Add
		/// calls fill rows from the top. The header is then rebuilt, and message is recreated each
		/// time so it always belongs to the current screen.
		/// </summary>
		void Reset(string subtitle) {
			body.SuspendLayout();
			var old = new Control[body.Controls.Count];
			body.Controls.CopyTo(old, 0);
			body.Controls.Clear();
			// The labels own their fonts; the other controls use the form's.
			foreach (var c in old) { c.Dispose(); if (c is Label) c.Font.Dispose(); }
			body.RowStyles.Clear();
			body.RowCount = 0;
			var title = TextLabel("CYLEMEX", 25);
			title.ForeColor = Accent;
			// TextLabel gave the title a regular font; it is replaced with a bold one and the old
			// one disposed, since labels own their fonts.
			var regular = title.Font;
			title.Font = new Font("Segoe UI", 25, FontStyle.Bold);
			regular.Dispose();
			TextLabel("VPN", 12);
			TextLabel(subtitle, 11);
			message = TextLabel("", 10);
			message.ForeColor = Color.LightSalmon;
			body.ResumeLayout();
		}

		/// <summary>
		/// RowCount++ places the control at the old count: after the four header rows it goes into
		/// row 4 and RowCount becomes 5.
		/// </summary>
		T Add<T>(T control, int height) where T : Control {
			control.Dock = DockStyle.Top;
			control.Margin = new Padding(0, 6, 0, 6);
			control.Height = height;
			body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			body.Controls.Add(control, 0, body.RowCount++);
			return control;
		}

		Label TextLabel(string text, int size) {
			return Add(new Label { Text = text, AutoSize = true,
				MaximumSize = new Size(430, 0), Font = new Font("Segoe UI", size), ForeColor = Color.White }, 36);
		}

		/// <summary>
		/// Runs only one handler at a time, disables every button while it runs and shows any
		/// exception in message. Buttons are re-enabled in finally even when the handler throws.
		/// </summary>
		Button Button(string text, Func<Task> click) {
			var b = Add(new Button { Text = text, BackColor = Accent, ForeColor = Background,
				FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false }, 44);
			b.FlatAppearance.BorderSize = 0;
			b.Click += async delegate {
				if (busy) return;
				busy = true; SetButtons(false); message.Text = "";
				try { await click(); }
				catch (Exception e) { message.Text = Friendly(e); }
				finally { busy = false; SetButtons(true); }
			};
			return b;
		}

		static string Friendly(Exception e) {
			if (e is TaskCanceledException) return "Connection timed out. Check your internet connection and try again.";
			if (e is System.Net.Http.HttpRequestException) return "Could not reach the VPN service securely. Check your internet connection, Windows date and time.";
			return e.Message;
		}

		/// <summary>
		/// Connect is re-enabled only when at least one location is listed and the account is not
		/// blocked. The IsDisposed test is needed because Sign out rebuilds the login screen before
		/// the wrapper's finally calls this method.
		/// </summary>
		void SetButtons(bool value) {
			foreach (Control c in body.Controls) if (c is Button) c.Enabled = value;
			if (connect != null && !connect.IsDisposed)
				connect.Enabled = value && nodes != null && nodes.Items.Count > 0 && !blocked;
		}

		void LoginScreen() {
			timer.Stop();
			Reset("Sign in with your existing VPN account.");
			TextLabel("Username", 10);
			username = Add(new TextBox { MaxLength = 150 }, 30);
			TextLabel("Password", 10);
			password = Add(new TextBox { UseSystemPasswordChar = true, MaxLength = 1024 }, 30);
			login = Button("Sign in", async delegate {
				// Validation errors are thrown so the Button wrapper shows them.
				if (username.Text.Trim().Length == 0 || password.Text.Length == 0)
					throw new Exception("Enter your username and password.");
				if (!Core.EngineReady) {
					message.Text = "Preparing VPN support. Approve the Windows permission prompt.";
					await Core.Elevate("install");
				}
				var name = username.Text.Trim();
				var pass = password.Text;
				message.Text = "Signing in…";
				// The key work runs off the UI thread, and only the public half is sent with the
				// credentials.
				var key = await Task.Run(() => Core.PrivateKey(name));
				var pub = await Task.Run(() => Core.PublicKey(key));
				var r = await Api.Call("login", new Dictionary<string, object> {
					{ "username", name }, { "password", pass }, { "public_key", pub }
				}, "");
				// The password is cleared only after a successful call; a failed sign-in leaves it
				// in the box.
				password.Clear();
				user = Core.S(r, "username");
				token = Core.S(r, "token");
				SaveSession();
				Dashboard();
				await RefreshAccount();
			});
			AcceptButton = login;
			Button("Create an account", async delegate {
				System.Diagnostics.Process.Start("https://service.example/register/");
				await Task.FromResult(0);
			});
			TextLabel("No configuration downloads. Your password is not saved; your VPN key stays on this computer.", 10);
			TextLabel("Windows may ask for administrator permission to prepare or change the VPN connection. Approve using this Windows account.", 9);
		}

		void Dashboard() {
			Reset("Choose your location and connect.");
			AcceptButton = null;
			status = TextLabel(Core.Running() ? "VPN active · checking connection…" : "Disconnected", 18);
			TextLabel("VPN location", 10);
			nodes = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
				FlatStyle = FlatStyle.Flat }, 34);
			usage = TextLabel("Loading your account…", 10);
			// Any running tunnel is disconnected first. The returned configuration is given a
			// private key and a timestamp and saved for the elevated connect step. activeNode is
			// recorded only after that step returns without error.
			connect = Button("Connect / switch location", async delegate {
				var selected = nodes.SelectedItem as NodeItem;
				if (selected == null) throw new Exception("Choose an online location.");
				if (Core.Running()) {
					message.Text = "Disconnecting the previous location…";
					await Core.Elevate("disconnect");
				}
				message.Text = "Preparing " + selected.Name + "…";
				var r = await Api.Call("connect", new Dictionary<string, object> {
					{ "node", selected.Id },
					{ "name", Environment.MachineName + " (Windows)" }
				}, token);
				r["private_key"] = Core.PrivateKey(user);
				r["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				Core.Configuration(r);
				Core.Save("request.bin", r);
				message.Text = "Approve Windows permission to connect.";
				await Core.Elevate("connect");
				activeNode = selected.Id;
				SaveSession();
				status.Text = "VPN active · checking connection…";
				message.Text = "The node normally applies your device within 15 seconds.";
				await RefreshAccount();
			});
			disconnect = Button("Disconnect", async delegate {
				await Core.Elevate("disconnect");
				status.Text = "Disconnected";
				message.Text = "VPN disconnected.";
			});
			refresh = Button("Refresh locations && usage", RefreshAccount);
			// Logout errors are ignored so sign-out still works offline. Saving an empty session
			// makes the next start open the sign-in screen.
			signout = Button("Sign out", async delegate {
				if (Core.Running()) await Core.Elevate("disconnect");
				try { await Api.Call("logout", new Dictionary<string, object>(), token); } catch { }
				token = "";
				Core.Save("session.bin", new Dictionary<string, object>());
				LoginScreen();
			});
			TextLabel("Switching locations briefly disconnects the VPN. Closing this window keeps an active VPN connected; use Disconnect to stop it. This app does not provide a kill switch.", 9);
			timer.Start();
		}

		void SaveSession() {
			Core.Save("session.bin", new Dictionary<string, object> {
				{ "username", user }, { "token", token }, { "node", activeNode }
			});
		}

		/// <summary>
		/// Rebuilds the location list with online nodes only. It keeps the current selection, or
		/// otherwise the saved node, and falls back to the first entry. With preferred "b" and list
		/// [a, b], index 0 is chosen first and then overwritten with 1.
		/// </summary>
		async Task RefreshAccount() {
			if (refreshing || token.Length == 0) return;
			refreshing = true;
			// Leaving the dashboard disposes its controls, so this one tells whether it is still shown.
			var shown = nodes;
			try {
				var r = await Api.Call("account", null, token);
				// If the user left the dashboard during the await, the refresh stops before
				// touching disposed controls.
				if (shown == null || shown.IsDisposed) return;
				var preferred = nodes.SelectedItem is NodeItem ? ((NodeItem)nodes.SelectedItem).Id : activeNode;
				nodes.Items.Clear();
				var list = r["nodes"] as System.Collections.IEnumerable;
				if (list != null) foreach (var item in list) {
					var n = (Dictionary<string, object>)item;
					if (Core.B(n, "online")) nodes.Items.Add(new NodeItem {
						Id = Core.S(n, "id"), Name = Core.S(n, "name") +
							(Core.S(n, "region").Length > 0 ? " · " + Core.S(n, "region") : "") });
				}
				if (nodes.Items.Count > 0) { nodes.SelectedIndex = 0;
					for (int i = 0; i < nodes.Items.Count; i++) if (((NodeItem)nodes.Items[i]).Id == preferred) nodes.SelectedIndex = i; }
				var exhausted = Core.B(r, "exhausted");
				var revoked = Core.B(r, "device_revoked");
				blocked = exhausted || revoked;
				// A missing limit shows "Unlimited"; 2500000000 bytes gives "2.50 GB limit".
				var limit = Core.S(r, "limit_bytes").Length == 0 ? "Unlimited" :
					(Core.N(r, "limit_bytes") / 1000000000.0).ToString("0.00") + " GB limit";
				usage.Text = user + "\n" + (Core.N(r, "used_bytes") / 1000000000.0).ToString("0.00") +
					" GB used · " + limit + "\nResets " + Core.S(r, "resets_at") + " (UTC)";
				status.Text = ConnectionStatus.Describe(Core.TunnelRunning(), r, activeNode);
				message.Text = "";
				if (exhausted)
					message.Text = "Monthly data allowance reached. Disconnect, or contact your administrator.";
				else if (revoked)
					message.Text = "This device has been revoked. Contact your administrator.";
				// busy is checked because this can run inside a button handler, whose finally
				// calls SetButtons afterwards.
				connect.Enabled = !busy && nodes.Items.Count > 0 && !exhausted && !revoked;
			} catch (Api.ApiException e) {
				if (shown == null || shown.IsDisposed) return;
				status.Text = ConnectionStatus.Describe(Core.TunnelRunning(), null, activeNode);
				// A 401 stops the timer, so later ticks don't keep retrying the expired token.
				if (e.Status == 401) { message.Text = "Your login expired. Disconnect, then sign out and sign in again."; timer.Stop(); }
				else message.Text = Friendly(e);
			} catch (Exception e) {
				if (shown != null && !shown.IsDisposed) {
					status.Text = ConnectionStatus.Describe(Core.TunnelRunning(), null, activeNode);
					message.Text = Friendly(e) + " You can still disconnect the VPN.";
				}
			} finally { refreshing = false; }
		}
	}
}
