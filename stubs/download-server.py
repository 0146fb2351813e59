# Stand-in for files.example and downloads.example: serves the folder that make-downloads.sh
# fills over HTTPS on 127.0.0.1:443 with the certificate that setup.sh makes.
import http.server, ssl, sys
root, cert, key = sys.argv[1:4]
handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
