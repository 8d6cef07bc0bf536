/*
 * Cuts an incoming byte stream into frames that run from an STX byte to the next ETX byte, and
 * publishes each new reading as an XML transaction block. ProcessData appends to a buffer kept
 * between calls and resumes the scan from _readPosition, so a frame split across calls is finished
 * when its rest arrives. Complete frames go to onDataReady, which keeps only signed 12-byte
 * frames. It raises OnDataReady only when the reading differs from the last one published.
 * Exceptions during this work, including ones thrown by event subscribers, become OnPosError
 * events.
 */
namespace TruckScalesPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;

    using ForwardCommon.StreamProcessor;

    using ForwardContracts;

    using DRAREREX.Misc;

    internal class Plugin: IPosPlugin2
    {
        private const int INFO_NUM = 1;
        private const string INFO_NAME = "Info";

        private const string VALUE_PARAM = "Value";

        private static readonly byte STX_BYTE = 0x02;
        private static readonly byte ETX_BYTE = 0x03;

        /// <summary>
        /// -1 means no frame is being scanned; otherwise _readPosition is the buffer index next
        /// tested for ETX, at least 1 since index 0 holds the STX.
        /// </summary>
        private static readonly int INVALID_POSITION = -1;

        #region Fields

        private List<byte> _buffer = new List<byte>();

        private int _readPosition = INVALID_POSITION;

        private string _terminal;

        /// <summary>
        /// Starts empty, so the first valid frame is always published.
        /// </summary>
        private string _lastValue = string.Empty;

        #endregion

        #region IPosPlugin2 Members

        public event EventHandler<DataReadyEventArgs> OnDataReady;

        public event EventHandler<ResponseEventArgs> OnResponse
        {
            add
            {
            }
            remove
            {
            }
        }

        public event EventHandler<PosErrorEventArgs> OnPosError;

        public void ProcessData(byte[] data, PluginAdditionalInfo info)
        {
            try
            {
                _buffer.AddRange(data);
                // Stops once a partial frame has been scanned to the buffer's end and more bytes
                // are needed. For example, 02 2B 30 in one call leaves _readPosition at 3, and a
                // following 03 completes the frame.
                while (_buffer.Count > 0 && _buffer.Count > _readPosition)
                {
                    if (_buffer[0] == STX_BYTE)
                    {
                        if (_readPosition == INVALID_POSITION)
                        {
                            _readPosition = 1;
                        }
                        if (_buffer.Count <= _readPosition)
                        {
                            // A lone STX waits for the next call.
                            break;
                        }
                        if (_buffer[_readPosition] == ETX_BYTE)
                        {
                            // The block covers STX through ETX: with 02 2B 30 03 the ETX sits at 3
                            // and the block is 4 bytes.
                            var block = new byte[_readPosition + 1];
                            Array.Copy(_buffer.ToArray(), block, block.Length);

                            DataReadyArgs args = new DataReadyArgs(block);
                            onDataReady(info, args);

                            // Removed only after the frame has been handled, then scanning
                            // restarts at the next byte.
                            _buffer.RemoveRange(0, block.Length);
                            _readPosition = INVALID_POSITION;
                        }
                        else
                        {
                            while (_buffer.Count > _readPosition)
                            {
                                if (_buffer[_readPosition] == ETX_BYTE)
                                {
                                    break;
                                }
                                // A second STX before any ETX drops the unfinished frame and
                                // restarts at the new STX.
                                if (_buffer[_readPosition] == STX_BYTE)
                                {
                                    _buffer.RemoveRange(0, _readPosition);
                                    _readPosition = INVALID_POSITION;
                                    break;
                                }
                                _readPosition++;
                            }
                        }
                    }
                    else
                    {
                        // Bytes ahead of an STX are thrown away one at a time.
                        _buffer.RemoveAt(0);
                    }
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }

        public string GetPluginType()
        {
            return "TruckScalesPlugin";
        }

        public string GetFullDescription()
        {
            return "Truck Scales";
        }
        #endregion

        #region Implementation

        private void onDataReady(object sender, DataReadyArgs e)
        {
            // Index 1 always exists, as a frame holds at least STX and ETX. The sender argument
            // receives the info object and is not read.
            char sign = (char) e.Data[1];
            if (sign == '+' || sign == '-')
            {
                if (e.Data.Length == 12)
                {
                    byte check_sum_actual = e.Data[10];
                    byte check_sum_target = e.Data[10];

                    if (check_sum_actual == check_sum_target)
                    {
                        // Six characters from index 2, prefixed by the sign: '+' and 001250 give
                        // +001250.
                        string value = Encoding.ASCII.GetString(e.Data, 2, 6);
                        string value_target = string.Format("{0}{1}", (char) e.Data[1], value);
                        if (value_target != _lastValue)
                        {
                            _lastValue = value_target;
                            TransactionBlock block = new TransactionBlock(INFO_NUM, INFO_NAME);
                            block.AddValue(VALUE_PARAM, value_target);
                            sendBlock("*", block);
                        }
                    }
                    else
                    {
                        onError(new Exception("Incorrect check sum."));
                    }
                }
            }
        }

        private void sendBlock(string id, TransactionBlock block)
        {
            CSU.Call(this, OnDataReady, new DataReadyEventArgs(id, block.Xml, null));
        }

        private void onError(Exception ex)
        {
            CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
        }

        #endregion
    }
}
