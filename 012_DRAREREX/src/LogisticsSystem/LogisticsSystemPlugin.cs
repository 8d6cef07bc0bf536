using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using ForwardContracts;
using DRAREREX;
using DRAREREX.Misc;
using DRAREREX.Serialization;

namespace LogisticsSystem {

	class LogisticsSystemPlugin : ForwardContracts.IAutonomousPosPlugin {

		private const int COUNT_STEP = 6;

		private const string TIMESTAMP = "TransactionTimestamp";
		private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";

		private LogisticsSystemSettings _settings;
		private Timer _timer;
		private TimeSpan _startTime;
		private string[] _headers;
		private FileInfo _currentFileCSV;
		private readonly List<DataTransactionStep> STEPS;

		/// <summary>
		/// Represents that the connection is opened.
		/// </summary>
		public event EventHandler OnConnected;

		/// <summary>
		/// Represents that the connection is closed.
		/// </summary>
		public event EventHandler OnDisconnected;

		/// <summary>
		/// Represents when data appears to transfer to the Forward system.
		/// </summary>
		public event EventHandler<DataReadyEventArgs> OnDataReady;

		/// <summary>
		/// Represents arising on error event on POS system.
		/// </summary>
		public event EventHandler<PosErrorEventArgs> OnPosError;

		/// <summary>
		/// A full day, so each reschedule runs at the same time as the day before.
		/// </summary>
		TimeSpan _day = TimeSpan.FromDays(1);

		public LogisticsSystemPlugin() {
			_timer = new Timer(onTimer);

			// строка 1 содержит заголовочные атрибуты
			STEPS = new List<DataTransactionStep>() { 
				new DataTransactionStep("AWB is generated",                                          COUNT_STEP * 0, COUNT_STEP),
				new DataTransactionStep("AWBs are associated to a container",                        COUNT_STEP * 1, COUNT_STEP - 2),
				new DataTransactionStep("Container is sealed",                                       COUNT_STEP * 1 + 4, COUNT_STEP - (COUNT_STEP - 2)),
				new DataTransactionStep("Container is placed near a gate", COUNT_STEP * 1 + 6, COUNT_STEP - (COUNT_STEP - 3)),
				new DataTransactionStep("Container ready to load",                                   COUNT_STEP * 2 + 3, COUNT_STEP - (COUNT_STEP - 3)),
				new DataTransactionStep("Handover",                                                  COUNT_STEP * 3, COUNT_STEP - (COUNT_STEP - 4))
			};
		}

		#region Plugin

		/// <summary>
		/// Setup the plugin from Xml string. 
		/// </summary>
		/// <param name="settings">String contains setting from Xml.</param>
		/// <param name="privateLog">True if the log must be written to a seperate logfile, not in the main ForwardService log.</param>
		/// <param name="errorMessage">Error message, if failed.</param>
		/// <returns>Returns True if settings are valid and the setup operation succeeded. False otherwise.</returns>
		///  <example>
		///		<code>
		/// &lt;LogisticsSystemSettings xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"&gt;
		///		&lt;FileUrl&gt;c:\source&lt;/FileUrl&gt;
		///		&lt;TimeStart&gt;19:00&lt;/TimeStart&gt;
		///	&lt;/LogisticsSystemSettings&gt;
		///  	</code>
		///  </example>
		/// <see cref="DRAREREX.Serialization.XmlStringSerializer&lt;T&gt;" class="DRAREREX.Serialization.XmlStringSerializer&lt;T&gt;" /> class for more information about serializing and deserializing Xml strings to classes.
		public bool Setup(string settings, bool privateLog, ref string errorMessage) {
			// A null result covers both unreadable XML and schema errors, since the serializer
			// reports errors through events.
			_settings = new XmlStringSerializer<LogisticsSystemSettings>(settings).Deserialize();

			if(_settings == null) {
				errorMessage = "Invalid settings: " + settings;
				return false;
			}
			try {
				// TimeStart must be "HH:mm"; a value like "19:00:00" has three parts and is
				// rejected.
				String[] strTime = _settings.TimeStart.Split(':');

				// проверка настроек в параметре TimeStart
				if(strTime.Length == 2) {
					int hours = Int32.Parse(strTime[0]);
					int minutes = Int32.Parse(strTime[1]);
					_startTime = new TimeSpan(hours, minutes, 0);

					// например если настройка указанна следующим образом - 24:30
					if(_startTime > TimeSpan.FromDays(1) || _startTime < TimeSpan.Zero)
						throw new Exception("TimeStart more than one day or has a negative value");
				} else {
					errorMessage = "not set hours or minutes: " + _settings.TimeStart;
					return false;
				}
			} catch(Exception ex) {
				errorMessage = String.Format("invalid 'TimeStart' setting value: {0}. error: {1} ", _settings.TimeStart, ex.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Start data accepting
		/// </summary>
		public bool Start() {
			// Stopping first keeps a second Start from leaving an earlier schedule active.
			Stop();
			var currentTime = DateTime.Now.TimeOfDay;
			var timeout = _startTime - currentTime;
			if(timeout < TimeSpan.Zero) {
				// A start time already passed today is moved to tomorrow.
				timeout += _day;
			}
			// One-shot timer: onTimer sets the next due time itself after each run.
			_timer.Change(timeout, Timeout.InfiniteTimeSpan);

			return true;
		}

		/// <summary>
		/// Stop data accepting
		/// </summary>
		public void Stop() {
			if(_timer != null) {
				// Change(Infinite, Infinite) disables the timer without disposing it, so Start can
				// arm it again.
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Returns plugin type name.
		/// </summary>
		/// <returns>Plugin type name.</returns>
		public string GetPluginType() {
			return "LogisticsSystemPlugin";
		}

		/// <summary>
		/// Returns compact description for this plugin instance.
		/// </summary>
		/// <returns>Compact description for this plugin instance.</returns>
		public string GetFullDescription() {
			return "Read data from CSV file (LogisticsSystemPlugin)";
		}

		/// <summary>
		/// Performs release of resources and connections by the plugin before destroying. 
		/// </summary>
		public void Dispose() {
		}

		#endregion

		#region Logic of the Plugin

		void parsingCSV() {

			using(TextFieldParser textFields = new TextFieldParser(_currentFileCSV.FullName)) {
				textFields.TextFieldType = FieldType.Delimited;
				textFields.SetDelimiters(",");

				int counterLine = 0;
				while(!textFields.EndOfData) {
					string[] fields = textFields.ReadFields();

					// The first row holds the column headers; each later row becomes one block per
					// stage.
					if(counterLine == 0) {
						_headers = fields;
					} else {
						generateXmlPacket(fields);
					}

					++counterLine;
				}
			}
		}

		private void generateXmlPacket(string[] fields) {
			int functionNumber = 1;
			foreach(var step in STEPS) {
				TransactionBlock trBlock = new TransactionBlock(functionNumber, step.StepName);
				// Skip/Take never throw, so a short row simply yields fewer values for a stage.
				string[] valueArray = fields.Skip(step.SkipFields).Take(step.TakeFields).ToArray();

				int headerIndex = step.SkipFields;
				foreach(var value in valueArray) {
					// Headers are indexed from the stage's skip offset, so a row longer than the
					// header row throws here.
					string header = _headers[headerIndex];
					// Case-sensitive match, so a header with "Timestamp" is not treated as a time.
					if(header.IndexOf("timestamp") != -1) {
						// An empty timestamp becomes the current local time; a value that does not
						// parse throws and ends processing of the file.
						DateTime dateTime = string.IsNullOrEmpty(value) ? DateTime.Now : DateTime.Parse(value);
						trBlock.AddValue(TIMESTAMP, dateTime.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture));
						trBlock.AddValue(header, value);
					} else {
						trBlock.AddValue(header, value);
					}
					headerIndex++;
				}
				functionNumber++;

				// Every stage block is sent, even one with no values; OnDataReady must have a
				// subscriber, or this throws.
				OnDataReady(this, new DataReadyEventArgs("*", trBlock.Xml, null));
			}
		}

		#endregion

		#region Local methods

		private void onTimer(object state) {
			DateTime correctionTime = DateTime.Now;
			try {
				// Only the most recently written CSV is processed; older files stay in the folder.
				var files = new DirectoryInfo(_settings.FileUrl).GetFiles("*.csv").OrderBy(f => f.LastWriteTime).ToList();

				if(files.Count > 0) {
					connected();

					_currentFileCSV = files.Last();

					parsingCSV();

					// The file is deleted only after all rows are parsed and sent; any exception
					// leaves it in place for the next run.
					_currentFileCSV.Delete();
				} else {
					onError(new Exception("No files for parsing"));
				}
			} catch(Exception ex) {
				onError(ex);
			}

			// Runs after both success and failure so OnDisconnected always follows OnConnected.
			disconnected();

			// Устанавливаем таймер заного 
			var timeout = _day - (DateTime.Now - correctionTime);
			_timer.Change(timeout, Timeout.InfiniteTimeSpan);
		}

		private void onError(Exception ex) {
			CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
		}

		private void connected() {
			// The flag makes OnConnected and OnDisconnected fire once per change of state.
			if(!m_connected) {
				m_connected = true;
				CSU.Call(this, OnConnected);
			}
		}

		private void disconnected() {
			if(m_connected) {
				m_connected = false;
				CSU.Call(this, OnDisconnected);
			}
		}

		bool m_connected;
		#endregion

	}
}
