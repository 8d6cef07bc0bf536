/*
 * Simple data holder with a name and a nullable age that may be absent.
 */
using System;

namespace OFDPlatformPlugin
{
    public class Person
    {
        public String Name { get; set; }
        public Int32? Age { get; set; }
    }
}
