/*
 * Holds a validated protocol, host and port, and formats them as a URI root that leaves the port
 * out when it is the protocol's standard one.
 */
using System;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.WebUtilities {
	public class UriBinding {
		public enum BindingProtocol {
			Http,
			Https
		}

		public UriBinding(BindingProtocol protocol, string address, int port) {
			if( string.IsNullOrWhiteSpace( address ) ) {
				throw new ParameterException( nameof( address ) );
			}
			// Both ends are allowed, so 0 and 65535 pass.
			if( 0 > port || port > 65535 ) {
				throw new ParameterException( nameof( port ), 0, 65535 );
			}

			Protocol = protocol;
			Address = address;
			Port = port;
		}

		public UriBinding(string protocol, string address, int port) {
			// A name that matches neither member, ignoring case, throws before the address and
			// port are checked; HTTPS and https both parse.
			if( !Enum.TryParse( protocol, true, out BindingProtocol parsedProtocol ) ) {
				throw new ArgumentException( "The given protocol cannot be parsed" );
			}
			if( string.IsNullOrWhiteSpace( address ) ) {
				throw new ParameterException( nameof( address ) );
			}
			if( 0 > port || port > 65535 ) {
				throw new ParameterException( nameof( port ), 0, 65535 );
			}

			Protocol = parsedProtocol;
			Address = address;
			Port = port;
		}

		public string Address {
			get;
			private set;
		}

		public bool IsDefaultPort {
			get => Port == 80 && Protocol == BindingProtocol.Http ||
			       Port == 443 && Protocol == BindingProtocol.Https;
		}

		public int Port {
			get;
			private set;
		}

		public BindingProtocol Protocol {
			get;
			private set;
		}

		public override string ToString() {
			if( IsDefaultPort ) {
				return string.Format( "{0}://{1}", Protocol.ToString().ToLower(), Address );
			}
			return string.Format( "{0}://{1}:{2}", Protocol.ToString().ToLower(), Address, Port );
		}
	}
}
