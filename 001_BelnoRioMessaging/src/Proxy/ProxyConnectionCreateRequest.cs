/*
 * Builds the connection-create request. The constructor sets mask bits for a non-empty user name,
 * a non-empty password and XA mode. It stores the user name and password after passing each
 * through T3TransportFactory.EncryptString, together with a field label and the scratch value.
 * Marshal writes the mask, then the exception service id, then each credential string that was
 * stored, in that order. XA mode travels only as a bit.
 */
using System;
using BelnoRio.Messaging.Transport;
using Physical = BelnoRio.Messaging.Physical;

namespace BelnoRio.Messaging.Proxy{
    sealed class ProxyConnectionCreateRequest: IMarshalWritable {
        private static readonly int EXTVERSION = 1;
        private MarshalBitMask versionFlags = new MarshalBitMask(EXTVERSION);

        /// <summary>
        /// These are bit numbers within versionFlags. The receiver uses bits 2 and 3 to learn how
        /// many strings follow the long.
        /// </summary>
        private const int XA_MASK = 1;
        private const int HAS_USER_MASK = 2;
        private const int HAS_PW_MASK = 3;
        private String userName;
        private String password;
        private bool createXAConnection = false;
        private long localExceptionServiceId = 0;

        public ProxyConnectionCreateRequest(long localExceptionServiceId, 
            String userName, String password, bool createXAConnection,
            long scratch) {
            this.localExceptionServiceId = localExceptionServiceId;

            // Null and empty names are treated alike. Neither sets the bit or stores a value, so
            // the field stays null and Marshal skips it.
            if (userName != null   && !userName.Equals(String.Empty)) {
                this.versionFlags.SetBit(HAS_USER_MASK);
                this.userName = Physical.T3TransportFactory.EncryptString("username",
                    scratch, userName);
            }
            if (password != null  && !password.Equals(String.Empty)) {
                this.versionFlags.SetBit(HAS_PW_MASK);
                this.password = Physical.T3TransportFactory.EncryptString("password",
                    scratch, password);
            }
            if (createXAConnection) {
                this.versionFlags.SetBit(XA_MASK);
                this.createXAConnection = createXAConnection;
            }
        }

        #region IMarshalWritable Members
        public int GetMarshalTypeCode() {
            return MarshalReadableFactory.PROXY_CONNECTION_CREATE_REQUEST;
        }

        public void Marshal(IMarshalWriter mw) {
            this.versionFlags.Marshal(mw);
            // The service id is always written, even when it is 0.
            mw.WriteLong(this.localExceptionServiceId);
            // The null checks follow the stored fields, not the mask bits. Mask and payload agree
            // only when EncryptString returns a non-null value for each credential it is given.
            if (userName != null) {
                mw.WriteString(this.userName);
            }
            if (password != null) {
                mw.WriteString(this.password);
            }
        }

        #endregion

        public String UserName{
            get{
                return this.userName;
            }
        }
        public String Password{
            get{
                return this.password;
            }
        }

        public bool CreateXAConnection{
            get{
                return this.createXAConnection;
            }
        }
    }
}
