/*
 * Settings read from XML: a source directory and an hours:minutes start time.
 */
using System.Xml.Serialization;

namespace LogisticsSystem {

	public class LogisticsSystemSettings {

		public string FileUrl;
		public string TimeStart;
	}
}
