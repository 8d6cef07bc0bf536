/*
 * Plain data classes for SecurOS messages. SecurOSRequest carries a callback and a Filter of
 * action, id and type. SecurOSResponse wraps a status and a Data holding callback, filter and id.
 * RootCommentData nests a face detection, a person and that person's lists. Property names stay
 * lowercase and underscored to match the wire keys, so with a serializer that maps by name,
 * renaming one changes the key it binds to. Value-type properties such as id, confidence and
 * timestamp keep zero or DateTime.MinValue when a key is absent.
 */
using System;

namespace SecurOSPlugin
{
    public class Links
    {
        public string _self { get; set; }
        public string detection_image { get; set; }
    }

    public class BoundingBox
    {
        /// <summary>
        /// Both Detection and RootCommentData use this type, so a field added here appears in both.
        /// </summary>
        public double h { get; set; }
        public double w { get; set; }
        public double x { get; set; }
        public double y { get; set; }
    }

    public class Attributes
    {
        public string facial_hair { get; set; }
        public string glasses { get; set; }
        public string hair_color { get; set; }
        public string hair_type { get; set; }
        public string headwear { get; set; }
    }

    public class Age
    {
        public double mean { get; set; }
        public double variance { get; set; }
    }

    public class Demographics
    {
        public Age age { get; set; }
        public string ethnicity { get; set; }
        public string gender { get; set; }
    }

    public class Detection
    {
        public Links _links { get; set; }
        public Attributes attributes { get; set; }
        public BoundingBox bounding_box { get; set; }
        public double confidence { get; set; }
        public Demographics demographics { get; set; }
        public string feed { get; set; }
        public int id { get; set; }
        public string liveness { get; set; }
        public string mask { get; set; }
        public double pitch { get; set; }
        /// <summary>
        /// timestamp, track_start_timestamp and track_finish_timestamp are DateTime, so the
        /// incoming text must be in a form the chosen serializer can parse into DateTime.
        /// </summary>
        public DateTime timestamp { get; set; }
        public DateTime track_finish_timestamp { get; set; }
        public DateTime track_start_timestamp { get; set; }
        public double yaw { get; set; }
    }

    /// <summary>
    /// Links, Links2, Links3 and Links4 are separate types with different key sets; for example,
    /// Links4 holds only _self.
    /// </summary>
    public class Links2
    {
        public string _self { get; set; }
        public string persons { get; set; }
    }

    public class JList
    {
        public Links2 _links { get; set; }
        public DateTime creation_timestamp { get; set; }
        public int id { get; set; }
        public double match_threshold { get; set; }
        public string name { get; set; }
        public string notes { get; set; }
        public int priority { get; set; }
        public DateTime update_timestamp { get; set; }
    }

    public class Links3
    {
        public string source { get; set; }
    }

    public class MatchedPersonFaceImage
    {
        public Links3 _links { get; set; }
        public int id { get; set; }
    }

    public class Links4
    {
        public string _self { get; set; }
    }

    public class Person
    {
        public Links4 _links { get; set; }
        public string external_id { get; set; }
        public string first_name { get; set; }
        public int id { get; set; }
        public string last_name { get; set; }
        /// <summary>
        /// A person carries an array of lists, while RootCommentData.list holds a single one.
        /// </summary>
        public JList[] lists { get; set; }
        public string middle_name { get; set; }
        public string notes { get; set; }
    }

    public class RootCommentData
    {
        public Links _links { get; set; }
        public BoundingBox bounding_box { get; set; }
        public string cam_id { get; set; }
        public double confidence { get; set; }
        public Detection detection { get; set; }
        public string feed { get; set; }
        public int id { get; set; }
        public JList list { get; set; }
        public string liveness { get; set; }
        public string mask { get; set; }
        public MatchedPersonFaceImage matched_person_face_image { get; set; }
        public Person person { get; set; }
        public double similarity { get; set; }
        public DateTime timestamp { get; set; }
        /// <summary>
        /// track_id is a ulong, wider than the int ids elsewhere, so values above the Int32 range
        /// still fit.
        /// </summary>
        public ulong track_id { get; set; }
        public string visualization { get; set; }
    }

    public class Filter
    {
        public string action { get; set; }
        public string id { get; set; }
        public string type { get; set; }
    }

    public class Data
    {
        public string callback { get; set; }
        public Filter filter { get; set; }
        public string id { get; set; }
    }

    public class SecurOSResponse
    {
        public Data data { get; set; }
        public string status { get; set; }
    }


    public class SecurOSRequest
    {
        /// <summary>
        /// A request has no id of its own; an id arrives in the response's Data, next to a callback
        /// and a filter of the same shape.
        /// </summary>
        public string callback { get; set; }
        public Filter filter { get; set; }
    }
}
