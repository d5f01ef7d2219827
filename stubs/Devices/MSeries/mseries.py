#!/usr/bin/python3
"""Stand-in for an NEC M-Series RAID chassis (K2-M100/M110): its two controllers' telnet command
line and FTP areas, for the Storage Utility's M-Series forms (firmware update, log collection,
disabling a controller).

Each controller listens on its own address (127.0.0.1 and 127.0.0.2 by default): telnet on
--telnet-port, FTP (Debian's python3-pyftpdlib) on --ftp-port. State lives under --root, one
folder per controller: ftp/ (the FTP area: update/ is the upload area, log/ the saved logs),
firmware (the version running), disabled (present while the controller is disabled) and
events.log.

Commands: arrayupdate -create (make the upload area), arrayupdate -update (rolling update from
the uploaded .bin and .inf; the .inf holds Version=<n> and File=<the .bin>), arraylog -save (save
the event log into ftp/log), arrayctrl -disable <0|1>, exit.
Run: /usr/bin/python3 stubs/Devices/MSeries/mseries.py --root station/mseries
"""
import argparse
import os
import socket
import socketserver
import threading
import time

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

ARGS = None
REBOOT_UNTIL = {}


def folder(ctrl, *names):
    return os.path.join(ARGS.root, "ctrl%d" % ctrl, *names)


def event(ctrl, text):
    with open(folder(ctrl, "events.log"), "a") as f:
        f.write("%s controller %d: %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), ctrl, text))


def firmware(ctrl):
    with open(folder(ctrl, "firmware")) as f:
        return f.read().strip()


class Session(socketserver.StreamRequestHandler):
    """One telnet session with controller self.server.ctrl."""

    def send(self, text):
        self.wfile.write(text.replace("\n", "\r\n").encode("ascii", "replace"))

    def readline(self, echo=True):
        line = self.rfile.readline()
        if not line:
            raise EOFError()
        line = line.decode("ascii", "replace").strip()
        if echo:
            self.send(line + "\n")
        return line

    def handle(self):
        ctrl = self.server.ctrl
        try:
            if time.time() < REBOOT_UNTIL.get(ctrl, 0):
                return  # restarting: the session is dropped at once
            self.send("\nM-Series controller %d (stand-in), firmware %s\nlogin: " % (ctrl, firmware(ctrl)))
            user = self.readline()
            self.send("Password: ")
            password = self.readline(echo=False)
            if user != ARGS.user or password != ARGS.password:
                self.send("Login incorrect\n")
                return
            if os.path.exists(folder(ctrl, "disabled")):
                self.send("Controller %d is disabled.\n" % ctrl)
                return
            event(ctrl, "login " + user)
            while True:
                self.send("ctrl%d> " % ctrl)
                words = self.readline().split()
                if not words:
                    continue
                if words[0] in ("exit", "logout"):
                    return
                if not self.command(ctrl, words):
                    return
        except (EOFError, OSError):
            pass

    def command(self, ctrl, words):
        """Runs one command; returns False when the session ends with it."""
        cmd = " ".join(words)
        upload = folder(ctrl, "ftp", "update")
        if cmd == "arrayupdate -create":
            if os.path.isdir(upload):
                self.send("[ arrayupdate ]Upload area is already created.\nExitStatus:0\n")
            else:
                os.makedirs(upload)
                event(ctrl, "upload area created")
                self.send("[ arrayupdate ]Command has completed successfully.\nExitStatus:0\n")
        elif cmd == "arrayupdate -update":
            return self.update(ctrl, upload)
        elif cmd == "arraylog -save":
            name = "ctrl%d_%s.log" % (ctrl, time.strftime("%Y%m%d%H%M%S"))
            with open(folder(ctrl, "events.log")) as src, open(folder(ctrl, "ftp", "log", name), "w") as dst:
                dst.write(src.read())
            event(ctrl, "log saved as " + name)
            self.send("[ arraylog ]Log data was saved as %s.\nExitStatus:0\n" % name)
        elif len(words) == 3 and words[:2] == ["arrayctrl", "-disable"] and words[2] in ("0", "1"):
            target = int(words[2])
            self.send("Controller %d will be disabled.\nMay I execute? [(Y)es/(N)o] " % target)
            if not self.readline().upper().startswith("Y"):
                self.send("[ arrayctrl ]Canceled.\nExitStatus:1\n")
                return True
            open(folder(target, "disabled"), "w").close()
            event(target, "disabled from controller %d" % ctrl)
            self.send("[ arrayctrl ]Controller %d was disabled.\nExitStatus:0\n" % target)
            return target != ctrl
        else:
            self.send("%s: command not found\nExitStatus:127\n" % words[0])
        return True

    def update(self, ctrl, upload):
        files = os.listdir(upload) if os.path.isdir(upload) else []
        infs = [f for f in files if f.lower().endswith(".inf")]
        info = {}
        if len(infs) == 1:
            with open(os.path.join(upload, infs[0])) as f:
                for line in f:
                    if "=" in line:
                        key, value = line.split("=", 1)
                        info[key.strip()] = value.strip()
        image = os.path.join(upload, info.get("File", ""))
        if "Version" not in info or not info.get("File") or not os.path.isfile(image) or os.path.getsize(image) == 0:
            self.send("[ arrayupdate ]File format error.\nExitStatus:2\n")
            return True
        version = info["Version"]
        if [int(p) for p in version.split(".")] <= [int(p) for p in firmware(ctrl).split(".")]:
            self.send("[ arrayupdate ]Specified update data is older than the current version.\nExitStatus:0\n")
            return True
        self.send("Update firmware %s to %s.\nMay I execute rolling update? [YES/NO] :" % (firmware(ctrl), version))
        if self.readline().upper() != "YES":
            self.send("[ arrayupdate ]Update canceled.\nExitStatus:1\n")
            return True
        self.send("[ arrayupdate ]Restart Now, please input [ ENTER ] key")
        self.readline()
        with open(folder(ctrl, "firmware"), "w") as f:
            f.write(version + "\n")
        event(ctrl, "firmware updated to %s from %s; restarting" % (version, infs[0]))
        REBOOT_UNTIL[ctrl] = time.time() + ARGS.reboot_seconds
        return False  # the controller restarts: the session drops


class TelnetServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global ARGS
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", required=True)
    parser.add_argument("--addresses", default="127.0.0.1,127.0.0.2")
    parser.add_argument("--telnet-port", type=int, default=23)
    parser.add_argument("--ftp-port", type=int, default=21)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", default="admin")
    parser.add_argument("--firmware", default="1.0", help="version the controllers start with")
    parser.add_argument("--reboot-seconds", type=float, default=5)
    ARGS = parser.parse_args()
    ARGS.root = os.path.abspath(ARGS.root)

    ftp = None
    for ctrl, address in enumerate(ARGS.addresses.split(",")):
        os.makedirs(folder(ctrl, "ftp", "log"), exist_ok=True)
        if not os.path.exists(folder(ctrl, "firmware")):
            with open(folder(ctrl, "firmware"), "w") as f:
                f.write(ARGS.firmware + "\n")
        event(ctrl, "started at " + address)

        telnet = TelnetServer((address, ARGS.telnet_port), Session)
        telnet.ctrl = ctrl
        threading.Thread(target=telnet.serve_forever, daemon=True).start()

        authorizer = DummyAuthorizer()
        authorizer.add_user(ARGS.user, ARGS.password, folder(ctrl, "ftp"), perm="elradfmw")
        handler = type("Ctrl%dFTPHandler" % ctrl, (FTPHandler,), {"authorizer": authorizer})
        ftp = FTPServer((address, ARGS.ftp_port), handler)  # all share one I/O loop
    print("M-Series stand-in ready", flush=True)
    ftp.serve_forever()


if __name__ == "__main__":
    main()
