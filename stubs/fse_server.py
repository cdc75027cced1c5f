#!/usr/bin/env python3
"""Stand-in for the electronic health record's web service, for tests and tries here.

HTTPS on localhost:PORT with DIR's server certificate (made by stubs/cns-card.sh), requiring a client
certificate signed by DIR's CA, as the real service requires the card. Each POST is answered with
what arrived (service path, client CN, Content-Type, SOAPAction, body length), or with a SOAP Fault
(500) when the body is not what its Content-Type declares; gzip-compressed when the request
accepts gzip. Usage: fse_server.py PORT DIR
"""
import gzip
import http.server
import os
import ssl
import sys
import xml.etree.ElementTree as ET

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
ET.register_namespace("soap", SOAP)


def fault(body, headers):
    """The reason the body does not match its Content-Type, or None."""
    kind = headers.get_content_type()
    if kind == "text/xml":
        try:
            ET.fromstring(body)
        except ET.ParseError as e:
            return "XML non ben formato: %s" % e
    elif kind == "multipart/related":
        boundary = headers.get_param("boundary")
        if not boundary or b"--" + boundary.encode() not in body:
            return "multipart/related senza il boundary dichiarato: %s" % boundary
    return None


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        reason = fault(body, self.headers)
        if reason:
            env = ET.Element("{%s}Envelope" % SOAP)
            f = ET.SubElement(ET.SubElement(env, "{%s}Body" % SOAP), "{%s}Fault" % SOAP)
            ET.SubElement(f, "faultcode").text = "soap:Client"
            ET.SubElement(f, "faultstring").text = reason
            self.answer(500, env)
            return
        subject = dict(x[0] for x in self.request.getpeercert()["subject"])
        root = ET.Element("risposta")
        for name, value in (("servizio", self.path), ("cn", subject.get("commonName")),
                            ("contentType", self.headers.get("Content-Type")),
                            ("soapAction", self.headers.get("SOAPAction")),
                            ("lunghezza", str(len(body)))):
            if value is not None:
                ET.SubElement(root, name).text = value
        self.answer(200, root)

    def answer(self, status, root):
        data = ET.tostring(root, encoding="utf-8", xml_declaration=True)
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        if "gzip" in self.headers.get("Accept-Encoding", ""):
            data = gzip.compress(data)
            self.send_header("Content-Encoding", "gzip")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(folder, "server.pem"), os.path.join(folder, "server.key"))
    context.load_verify_locations(os.path.join(folder, "ca.pem"))
    context.verify_mode = ssl.CERT_REQUIRED
    server = http.server.ThreadingHTTPServer(("localhost", port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("fse_server su https://localhost:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
