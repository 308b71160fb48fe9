#!/usr/bin/env python3
"""Stand-in for the SdwanAgent Windows service's side of the network repair exchange (the real service drives the
WireGuard tunnel, a device, and is not in this repository). It watches a folder for the request that the tray writes
through ClientNetworkRepairRequestStore, answers with a result for the same requestId, then removes the request.
It touches no network device.

Usage: python3 stubs/agent/agent.py FOLDER   (the tray's folder, where Sdwan.Tray.exe stands)
"""
import json
import os
import sys
import time
from datetime import datetime, timezone

REQUEST_FILE = "sdwan-network-repair.request.json"
RESULT_FILE = "sdwan-network-repair.result.json"
COMMANDS = {0: "InstallVirtualAdapter", 1: "BindVirtualIp", 2: "RepairWireGuard", 3: "PublishLocalPort"}


def answer(folder):
    request_path = os.path.join(folder, REQUEST_FILE)
    try:
        with open(request_path, encoding="utf-8-sig") as handle:
            request = json.load(handle)
    except (OSError, ValueError):
        return
    command = COMMANDS.get(request.get("command"), str(request.get("command")))
    result = {
        "requestId": request.get("requestId", ""),
        "success": True,
        "message": "SdwanAgent 已处理修复请求：%s。" % command,
        "detail": "（代理服务替身：未改动任何网卡或 WireGuard 隧道。）",
        "completedAt": datetime.now(timezone.utc).isoformat(),
    }
    temporary = os.path.join(folder, RESULT_FILE + ".tmp")
    with open(temporary, "w", encoding="utf-8") as handle:
        json.dump(result, handle, ensure_ascii=False, indent=2)
    os.replace(temporary, os.path.join(folder, RESULT_FILE))
    os.remove(request_path)
    print("answered %s %s" % (command, result["requestId"]), flush=True)


def main():
    folder = sys.argv[1] if len(sys.argv) > 1 else "."
    print("agent stand-in watching %s" % os.path.abspath(folder), flush=True)
    while True:
        answer(folder)
        time.sleep(0.5)


if __name__ == "__main__":
    main()
