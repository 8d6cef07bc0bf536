/*
 * Data shapes for the JSON events that the SecurOS server posts to the plugin's callback URL. The
 * listener body is parsed as a list of IncomingEvent, each carrying type, action, object id and
 * time. Its params.comment field is itself a JSON string, which the plugin parses a second time
 * into RootCommentData. For face-server events that data holds the camera, the similarity and the
 * matched person with their organization.
 */
using System.Xml.Serialization;

namespace SecurOSPlugin
{
    class EventSecurOS
    {

        public class Param
        {
            public string streamerTitle { get; set; }
            public string description { get; set; }
            public string eventType { get; set; }
            public string comment { get; set; }
            public string commentText { get; set; }
        }

        public class IncomingEvent
        {
            public string source { get; set; }
            public string type { get; set; }
            public string action { get; set; }
            public string id { get; set; }
            /// <summary>
            /// Named with @ because params is a C# keyword; the comment property inside holds
            /// nested JSON, not free text.
            /// </summary>
            public Param @params { get; set; }
            public string _originTerminalStorage { get; set; }
            /// <summary>
            /// Passed on unchanged as the timestamp value of the transaction block.
            /// </summary>
            public long time { get; set; }
        }

        public class UserInfo
        {
            public string user_uuid { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string last_name { get; set; }
        }

        public class OrganizationInfo
        {
            public string organization_uuid { get; set; }
            public string name { get; set; }
        }

        public class UserInfoFromFacesDatabase
        {
            public string db_uuid { get; set; }
            public string person_uuid { get; set; }
            public UserInfo user_info { get; set; }
            public OrganizationInfo organization_info { get; set; }
        }

        public class ReferenceImg
        {
            public string img_bbox_transform { get; set; }
            public string img_uuid { get; set; }
        }

        public class RootCommentData
        {
            public string cam_id { get; set; }
            public string thumb_name { get; set; }
            /// <summary>
            /// Written into the block with ToString, so its format follows the current culture.
            /// </summary>
            public double similarity { get; set; }
            /// <summary>
            /// Only the first, middle and last name of the nested user info are used, joined by
            /// single spaces.
            /// </summary>
            public UserInfoFromFacesDatabase person { get; set; }
            public string sec_time { get; set; }
            public ReferenceImg reference_img { get; set; }
        }

    }
}
