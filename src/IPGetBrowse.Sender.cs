/*
 * Async receive callback for Sender. It finishes the pending Receive and adds the byte count to
 * m_nRcvCount. In full-buffer mode it keeps calling TryRcvMore until m_byarRcvData is full.
 * Otherwise it ends the receive through SetRcved, with true on a failure and false on normal
 * completion.
 */
using System;
using System.Net.Sockets;

namespace nsSvcMHttp
{
    partial class IPGetBrowse
    {
        private partial class Sender
        {
            /// <summary>
            /// RcvCompleteEvent
            /// 受信が終わったよ (TryRcv / TryRcvAppendFull / TryRcvMore の AsyncCallback)
            /// </summary>
            public void RcvCompleteEvent(IAsyncResult ar)
            {
                int nRcv;
                try
                {
                    nRcv = m_scSocket.EndReceive(ar);
                }
                catch (Exception)
                {
                    SetRcved(true);             // ソケットエラー
                    return;
                }
                if (nRcv > 0)
                {
                    m_nRcvCount = m_nRcvCount + nRcv;
                    if (m_blRcvFullMode == true && m_nRcvCount < m_byarRcvData.Length)
                    {
                        // Returning here leaves SetRcved to a later callback; e.g. a 3000-byte
                        // buffer filled 1000 bytes at a time continues after the first and second
                        // reads and completes on the third.
                        try
                        {
                            TryRcvMore();       // バッファ全体を使うので次を受信
                        }
                        catch (Exception)
                        {
                            SetRcved(true);
                        }
                        return;
                    }
                }
                // Reached by a zero-byte read, by any read outside full-buffer mode, or once the
                // buffer is full.
                SetRcved(false);                // 受信完了 (n == 0 は相手が閉じた)
            }
        }
    }
}
