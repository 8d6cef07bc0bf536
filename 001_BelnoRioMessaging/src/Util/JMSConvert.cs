/*
 * Converts a property value to a requested type using a fixed table of allowed widenings and
 * string conversions. GetConverted first returns the value unchanged when it already fits the
 * target type. Null input then gives false or null, or throws, depending on the target. Other
 * values are mapped through their runtime type name onto InputTypes to choose a branch, and each
 * branch accepts only certain targets. Exceptions inside the conversion are rewrapped as
 * MessageFormatException, except a FormatException from a string source, which reaches the caller
 * unchanged.
 */
namespace BelnoRio.Messaging.Util
{
    using System;

    public class JMSConvert
    {
        /// <summary>
        /// Member names match the runtime Type.Name of each accepted source type, because the
        /// member is chosen by parsing that name; ByteArray matches byte[] after the rewrite below.
        /// </summary>
        private enum InputTypes
        {
            Boolean,
            SByte,
            Int16,
            Char,
            Int32,
            Int64,
            Single,
            Double,
            String,
            ByteArray,
        }

        public static object GetConverted(object sourceObject, Type returnType)
        {
            // Assignable types pass straight through, so a string requested as string, or any
            // value requested as object, is returned as the same instance.
            if ((!(sourceObject == null)) && returnType.IsAssignableFrom(sourceObject.GetType()))
            {
                return sourceObject;
            }
            // Null requested as bool gives false instead of an error.
            if (((sourceObject == null) && returnType.Equals(typeof(bool))))
            {
                return false;
            }
            // Null cannot become a numeric value type; this FormatException is thrown before the
            // try block, so it is not rewrapped.
            if (((sourceObject == null) && (returnType.Equals(typeof(short)) || returnType.Equals(typeof(int)) || returnType.Equals(typeof(long)) || returnType.Equals(typeof(float)) || returnType.Equals(typeof(double)))))
            {
                throw new FormatException("Can not convert null to " + returnType);
            }
            if ((sourceObject == null))
            {
                // Null stays null for char, sbyte, byte[], string and any reference type; char and
                // sbyte are listed by name, so they get null even though they are value types.
                // Other value types get MessageFormatException.
                if ((returnType.Equals(typeof(char)) || returnType.Equals(typeof(byte[])) || returnType.Equals(typeof(sbyte)) || returnType.Equals(typeof(string)) || !returnType.IsValueType))
                {
                    return null;
                }
                throw new MessageFormatException("Can not convert null to " + returnType);
            }
            // handling array types by replacing [] with the string bytearray
            string sourceType = sourceObject.GetType().Name;
            // byte[] has Type.Name "Byte[]", which becomes "ByteArray" and parses to
            // InputTypes.ByteArray.
            if (sourceType.Contains("[]"))
                sourceType = sourceType.Replace("[]", "Array");
            // Runs outside the try block, so a runtime type with no matching member, such as byte
            // or decimal, makes Enum.Parse throw ArgumentException straight to the caller.
            InputTypes sourceJMSType = (InputTypes)Enum.Parse(typeof(InputTypes), sourceType);
            object returnObject = null;
            // Decides later whether a FormatException is passed through or rewrapped.
            bool sourceIsString = sourceJMSType.Equals(InputTypes.String);
            try
            {
                switch (sourceJMSType)
                {
                    case InputTypes.Boolean:
                        if (returnType.Equals(typeof(bool)))
                        {
                            returnObject = Convert.ToBoolean(sourceObject);
                        }
                        else if (returnType.Equals(typeof(string)))
                        {
                            // A bool becomes the text "True" or "False".
                            returnObject = Convert.ToString((bool)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    // sbyte widens to short, int, long or string; sbyte requested as double ends
                    // in NotSupportedException, which the outer catch rewraps as
                    // MessageFormatException.
                    case InputTypes.SByte:
                        if (returnType.Equals(typeof(short)))
                        {
                            returnObject = Convert.ToInt16((sbyte)sourceObject);
                        }
                        else if (returnType.Equals(typeof(int)))
                        {
                            returnObject = Convert.ToInt32((sbyte)sourceObject);
                        }
                        else if (returnType.Equals(typeof(long)))
                        {
                            returnObject = Convert.ToInt64((sbyte)sourceObject);
                        }
                        else if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((sbyte)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    // short widens only to int, long or string; a short requested as sbyte is
                    // refused.
                    case InputTypes.Int16:
                        if (returnType.Equals(typeof(int)))
                        {
                            returnObject = Convert.ToInt32((short)sourceObject);
                        }
                        else if (returnType.Equals(typeof(long)))
                        {
                            returnObject = Convert.ToInt64((short)sourceObject);
                        }
                        else if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((short)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    // char converts only to string.
                    case InputTypes.Char:
                        if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((char)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    // int widens only to long or string; for example, 42 requested as long returns
                    // a boxed long 42.
                    case InputTypes.Int32:
                        if (returnType.Equals(typeof(long)))
                        {
                            returnObject = Convert.ToInt64((int)sourceObject);
                        }
                        else if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((int)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    case InputTypes.Int64:
                        if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((long)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    case InputTypes.Single:
                        if (returnType.Equals(typeof(double)))
                        {
                            returnObject = Convert.ToDouble((float)sourceObject);
                        }
                        else if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((float)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    // double converts only to string.
                    case InputTypes.Double:
                        if (returnType.Equals(typeof(string)))
                        {
                            returnObject = Convert.ToString((double)sourceObject);
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }

                        break;

                    // A string parses to bool or to any numeric type listed below, but not to char
                    // or byte[].
                    case InputTypes.String:
                        if (returnType.Equals(typeof(bool)))
                        {
                            try
                            {
                                // Convert.ToBoolean accepts only "True" or "False", ignoring case
                                // and surrounding white space; any other text gives false through
                                // the catch instead of an error.
                                returnObject = Convert.ToBoolean(sourceObject);
                            }
                            catch (FormatException)
                            {
                                return false;
                            }
                        }
                        else if (returnType.Equals(typeof(sbyte)))
                        {
                            // For each numeric target, a FormatException from unparsable text is
                            // rethrown unchanged, while other failures become a FormatException
                            // with the original as inner exception; for example, "300" requested
                            // as sbyte overflows and comes out as FormatException.
                            try
                            {
                                returnObject = Convert.ToSByte(sourceObject);
                            }
                            catch (FormatException)
                            {
                                throw;
                            }
                            catch (Exception exc)
                            {
                                throw new FormatException("Can not convert from String to " + returnType, exc);
                            }
                        }
                        else if (returnType.Equals(typeof(short)))
                        {
                            try
                            {
                                returnObject = Convert.ToInt16(sourceObject);
                            }
                            catch (FormatException)
                            {
                                throw;
                            }
                            catch (Exception exc)
                            {
                                throw new FormatException("Can not convert from String to " + returnType, exc);
                            }
                        }
                        else if (returnType.Equals(typeof(int)))
                        {
                            try
                            {
                                returnObject = Convert.ToInt32(sourceObject);
                            }
                            catch (FormatException)
                            {
                                throw;
                            }
                            catch (Exception exc)
                            {
                                throw new FormatException("Can not convert from String to " + returnType, exc);
                            }
                        }
                        else if (returnType.Equals(typeof(long)))
                        {
                            try
                            {
                                returnObject = Convert.ToInt64(sourceObject);
                            }
                            catch (FormatException)
                            {
                                throw;
                            }
                            catch (Exception exc)
                            {
                                throw new FormatException("Can not convert from String to " + returnType, exc);
                            }
                        }
                        else if (returnType.Equals(typeof(float)))
                        {
                            try
                            {
                                returnObject = Convert.ToSingle(sourceObject);
                            }
                            catch (FormatException)
                            {
                                throw;
                            }
                            catch (Exception exc)
                            {
                                throw new FormatException("Can not convert from String to " + returnType, exc);
                            }
                        }
                        else if (returnType.Equals(typeof(double)))
                        {
                            try
                            {
                                returnObject = Convert.ToDouble(sourceObject);
                            }
                            catch (FormatException)
                            {
                                throw;
                            }
                            catch (Exception exc)
                            {
                                throw new FormatException("Can not convert from String to " + returnType, exc);
                            }
                        }
                        else
                        {
                            throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                        }
                        break;
                    // Reached by ByteArray sources, whose only allowed conversion is the
                    // pass-through at the top.
                    default:
                        throw new NotSupportedException("Conversion from source type " + sourceObject.GetType().FullName + " to return type " + returnType + " not supported");
                }
            }
            catch (FormatException e)
            {
                // A FormatException from string parsing leaves unchanged; the same exception type
                // from any other source is wrapped as MessageFormatException.
                if (sourceIsString)
                {
                    throw e;
                }
                else
                {
                    throw new MessageFormatException("Can not convert from " + sourceObject + " to " + returnType, e);

                }
            }
            catch (Exception e)
            {
                throw new MessageFormatException("Can not convert from " + sourceObject + " to " + returnType, e);
            }
            // Reached only after a branch assigned a value; a failed string-to-bool parse has
            // already returned false.
            return returnObject;
        }
    }
}
