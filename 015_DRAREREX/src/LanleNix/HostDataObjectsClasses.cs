#pragma warning disable 1591

namespace LanleNix {
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public partial class host {
        
        /// <summary>
        /// Null when the document has no detector element; LanleNixClass then sends nothing for the
        /// block.
        /// </summary>
        private hostDetector detectorField;
        
        /// <summary>
        /// Filled from host's id attribute; LanleNixClass does not read it and keys everything on
        /// the detector's id instead.
        /// </summary>
        private string idField;
        
        public hostDetector detector {
            get {
                return this.detectorField;
            }
            set {
                this.detectorField = value;
            }
        }
        
        /// <summary>
        /// Written as an attribute of the host element rather than as a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetector {
        
        /// <summary>
        /// Each reading field stays null when its element is missing from the XML, and
        /// LanleNixClass checks for that before reading it.
        /// </summary>
        private hostDetectorDate dateField;
        
        private hostDetectorTime timeField;
        
        private hostDetectorRssi rssiField;
        
        private hostDetectorTemperature temperatureField;
        
        private hostDetectorMetal_found metal_foundField;
        
        private hostDetectorRadiation_found radiation_foundField;
        
        private hostDetectorSound_volume sound_volumeField;
        
        private hostDetectorBattery_voltage battery_voltageField;
        
        /// <summary>
        /// Used by LanleNixClass as the key for last-seen times and as the Terminal value of every
        /// block it sends for this detector.
        /// </summary>
        private string idField;
        
        /// <summary>
        /// Required together with time: if either is missing, LanleNixClass drops the block
        /// silently.
        /// </summary>
        public hostDetectorDate date {
            get {
                return this.dateField;
            }
            set {
                this.dateField = value;
            }
        }
        
        public hostDetectorTime time {
            get {
                return this.timeField;
            }
            set {
                this.timeField = value;
            }
        }
        
        /// <summary>
        /// Optional, like the five readings after it; a value is added to the outgoing block only
        /// when its element is present.
        /// </summary>
        public hostDetectorRssi rssi {
            get {
                return this.rssiField;
            }
            set {
                this.rssiField = value;
            }
        }
        
        public hostDetectorTemperature temperature {
            get {
                return this.temperatureField;
            }
            set {
                this.temperatureField = value;
            }
        }
        
        public hostDetectorMetal_found metal_found {
            get {
                return this.metal_foundField;
            }
            set {
                this.metal_foundField = value;
            }
        }
        
        public hostDetectorRadiation_found radiation_found {
            get {
                return this.radiation_foundField;
            }
            set {
                this.radiation_foundField = value;
            }
        }
        
        public hostDetectorSound_volume sound_volume {
            get {
                return this.sound_volumeField;
            }
            set {
                this.sound_volumeField = value;
            }
        }
        
        public hostDetectorBattery_voltage battery_voltage {
            get {
                return this.battery_voltageField;
            }
            set {
                this.battery_voltageField = value;
            }
        }
        
        /// <summary>
        /// Read from the detector element's own id attribute, e.g. &lt;detector id="7"&gt;, not
        /// from host's id.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorDate {
        
        /// <summary>
        /// Date text exactly as the device sent it, passed on as the "date" value with no date
        /// parsing.
        /// </summary>
        private string valueField;
        
        /// <summary>
        /// The attribute is named value, so the element looks like &lt;date value="..."/&gt;; with
        /// the attribute absent this stays null.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorTime {
        
        /// <summary>
        /// Time text, passed on unchanged as the "time" value beside date.
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorRssi {
        
        /// <summary>
        /// Passed on unchanged as the "rssi" value. If the element is present without a value
        /// attribute, null is what gets added.
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorTemperature {
        
        /// <summary>
        /// Temperature kept as a string, so units and decimal format are whatever the device wrote.
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorMetal_found {
        
        /// <summary>
        /// Kept as text rather than bool; whatever string arrives is forwarded as "metal_found".
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorRadiation_found {
        
        /// <summary>
        /// Forwarded as the "radiation_found" value with no conversion.
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorSound_volume {
        
        /// <summary>
        /// Forwarded as "sound_volume"; an empty attribute stays an empty string.
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class hostDetectorBattery_voltage {
        
        /// <summary>
        /// The last optional reading, appended as "battery_voltage" after all the others.
        /// </summary>
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}

#pragma warning restore 1591
