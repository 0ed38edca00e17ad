#!/usr/bin/env python3
"""STAND-IN for the maker's update server and IMKeyDelivery web service (not to be had here), on one port.

GET  /IMWebsite/Installers/IMUpdateVersions.txt  answers with the list file given at start
     (lines LIVE-<name>:<version> or PILOT-<name>:<version>).
POST /IMKeyDeliveryN3/IMKeyDeliveryService.asmx  takes the SOAP call ReportInstallResult (document/literal,
     http://tempuri.org/), appends NatCode, ClinSysID, InstallerVersion, Result and InstallMessage as one
     tab-separated line to the reports file, and answers with what it recorded.
Anything else: 404.
"""
import argparse, os, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
LIST_PATH = "/IMWebsite/Installers/IMUpdateVersions.txt"
SERVICE_PATH = "/IMKeyDeliveryN3/IMKeyDeliveryService.asmx"
TEMPURI = "{http://tempuri.org/}"
FIELDS = ("NatCode", "ClinSysID", "InstallerVersion", "Result", "InstallMessage")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="text/plain; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != LIST_PATH:
            return self.answer(404, "Not found")
        with open(options.list, encoding="utf-8") as versions:
            self.answer(200, versions.read())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        call = ET.fromstring(body).find(".//" + TEMPURI + "ReportInstallResult") if self.path == SERVICE_PATH else None
        if call is None:
            return self.answer(404, "Not found")
        values = [call.findtext(TEMPURI + field, "") for field in FIELDS]
        with open(options.reports, "a", encoding="utf-8") as reports:
            reports.write("\t".join(v.replace("\t", " ").replace("\n", " ") for v in values) + "\n")
        result = "Recorded %s (clinical system %s, %s): %s - %s" % (
            values[0], values[1], values[2], "SUCCESS" if values[3] == "true" else "FAILED", values[4])
        self.answer(200, '<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
                    '<soap:Body><ReportInstallResultResponse xmlns="http://tempuri.org/"><ReportInstallResultResult>%s'
                    '</ReportInstallResultResult></ReportInstallResultResponse></soap:Body></soap:Envelope>' % escape(result),
                    "text/xml; charset=utf-8")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--list", default=os.path.join(HERE, "IMUpdateVersions.txt"))
    parser.add_argument("--reports", default="reports.txt")
    options = parser.parse_args()
    print("Update server and IMKeyDelivery stand-in on http://127.0.0.1:%d" % options.port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()
