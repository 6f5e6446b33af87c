/*
 * Accepts TCP connections on all local interfaces and hands each accepted socket to a new
 * ListenerThread, which also receives the same RSA key pair. InitListener must run before
 * StartListener, which starts a below-normal-priority accept loop. StopListener clears the running
 * flag before stopping the listener, so when the blocked accept throws, the loop exits.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using NetID.identity;
using NetID.support;

namespace NetID.listener
{
	public class NetIDlistener
	{
		TcpListener listener=null;
		private bool _isrunning;
        private Thread thread;
		private string _PublicKey;
		private string _PrivateKey;
		private IdentityManagement _idmanagement=null;

		public NetIDlistener()
		{
		}

		public void InitListener(IdentityManagement idmanagement)
		{
			listener=new TcpListener(IPAddress.Any,909);
			_idmanagement=idmanagement;
		}

		public void StartListener()
		{
			_isrunning=true;
			listener.Start();
			thread=new Thread(new ThreadStart(ListenLoop));
            thread.Priority=System.Threading.ThreadPriority.BelowNormal;
			thread.Start();
		}

		public void StopListener()
		{
			_isrunning=false;
		    listener.Stop();
			listener=null;
			thread.Join(3000);
		}

		private void ListenLoop()
		{
			// The 2048-bit pair is generated once per loop start, and every connection gets it as
			// XML: public-only and full.
			RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048);
			this._PublicKey=rsa.ToXmlString(false);
			this._PrivateKey=rsa.ToXmlString(true);
			Socket socket=null;
			while(_isrunning)
			{
				try
				{
					socket=listener.AcceptSocket();
					ListenerThread th=new ListenerThread(this._idmanagement,socket);
					th._PrivateKey=this._PrivateKey;
					th._PublicKey=this._PublicKey;
					th.StartReceiving();
				}
				catch
				{
				}
			}
		}
	}
}
