#!/usr/bin/env python3
"""Inventory scanner for machines that are not Windows (inventory_scan.ps1 is the Windows one).

The inventory module runs it as
    python3 inventory_scan.py -Categories hardware,operating_system,network_users,software
and reads the one JSON object it prints. Keys and fields are spelled as the module's snapshot
model reads them (the names of the Windows management classes that the PowerShell scanner reads).
Unknown categories are ignored; an error ends the script with a non-zero exit code.
"""
import argparse
import glob
import json
import os
import pwd
import re
import shlex
import socket
import struct
import subprocess
import sys
from datetime import datetime

# Windows' Win32_PhysicalMemory.MemoryType codes for the types dmidecode names.
MEMORY_TYPES = {"DRAM": 2, "EDO": 5, "RAM": 9, "ROM": 10, "Flash": 11, "SDRAM": 17, "RDRAM": 19,
                "DDR": 20, "DDR2": 21, "DDR3": 24}
# SMBIOS chassis types.
LAPTOP_CHASSIS = {8, 9, 10, 14, 31, 32}
SERVER_CHASSIS = {17, 23, 28}


def read(path):
    try:
        with open(path) as f:
            return f.read().strip() or None
    except OSError:
        return None


def run(*command):
    """Output of a command, or None when it is missing or fails."""
    try:
        return subprocess.run(command, capture_output=True, text=True, check=True).stdout
    except (OSError, subprocess.CalledProcessError):
        return None


def iso(timestamp):
    return datetime.fromtimestamp(timestamp).strftime("%Y-%m-%dT%H:%M:%S") if timestamp else None


def clean(entry):
    return {key: value for key, value in entry.items() if value is not None}


def dmi(name):
    return read("/sys/class/dmi/id/" + name)


def us_date(text):
    try:
        return datetime.strptime(text, "%m/%d/%Y").strftime("%Y-%m-%d")
    except (TypeError, ValueError):
        return None


def pairs(text, separator):
    """'key<separator>value' lines as a dictionary."""
    return {k.strip(): v.strip().strip('"') for k, _, v in
            (line.partition(separator) for line in (text or "").splitlines()) if _}


def hardware(data):
    cpus = [pairs(block, ":") for block in read("/proc/cpuinfo").split("\n\n") if block.startswith("processor")]
    memory = {key: int(value.split()[0]) * 1024 for key, value in pairs(read("/proc/meminfo"), ":").items()}
    host = socket.gethostname()
    who = (run("who") or "").split()
    data["ComputerSystem"] = clean({
        "Name": host.split(".")[0], "DNSHostname": host.split(".")[0], "HostName": host,
        "Domain": host.partition(".")[2] or None, "Manufacturer": dmi("sys_vendor"), "Model": dmi("product_name"),
        "NumberOfProcessors": len({cpu.get("physical id") for cpu in cpus}),
        "TotalPhysicalMemory": memory["MemTotal"], "UserName": who[0] if who else None})
    data["Bios"] = clean({
        "Name": dmi("bios_vendor"), "Version": dmi("bios_version"), "SMBIOSBIOSVersion": dmi("bios_version"),
        "SerialNumber": dmi("product_serial"),
        "ReleaseDate": us_date(dmi("bios_date"))})
    cpu = cpus[0]
    data["Cpu"] = clean({
        "DeviceID": "CPU0", "Name": cpu.get("model name") or cpu.get("Model"), "Manufacturer": cpu.get("vendor_id"),
        "NumberOfCores": int(cpu.get("cpu cores", len(cpus))), "NumberOfLogicalProcessors": len(cpus),
        "CurrentClockSpeed": float(cpu["cpu MHz"]) if "cpu MHz" in cpu else None})
    data["ComputerSystemProduct"] = clean({
        "UUID": dmi("product_uuid"), "IdentifyingNumber": dmi("product_serial"), "Version": dmi("product_version")})
    data["SystemEnclosure"] = clean({"SerialNumber": dmi("chassis_serial"), "SMBIOSAssetTag": dmi("chassis_asset_tag")})
    chassis = int(dmi("chassis_type") or 0)
    if chassis > 2:
        data["DeviceType"] = "Laptop" if chassis in LAPTOP_CHASSIS else "Server" if chassis in SERVER_CHASSIS else "Desktop"
    data["Minidumps"] = {"Count": len(os.listdir("/var/crash")) if os.path.isdir("/var/crash") else 0}
    data["PhysicalMemory"] = memory_modules(memory["MemTotal"])
    data["NetworkAdapterConfiguration"] = network_adapters()
    data["DiskDrive"], data["LogicalDisk"] = disks()
    data["VideoController"] = video_controllers()


def memory_modules(mem_total):
    blocks = (run("dmidecode", "-t", "17") or "").split("Memory Device")[1:]
    modules = []
    for block in blocks:
        fields = pairs(block, ":")
        size = fields.get("Size", "").split()
        if len(size) < 2 or not size[0].isdigit():
            continue  # an empty slot
        locator = " ".join(filter(None, [fields.get("Bank Locator"), fields.get("Locator")]))
        speed = fields.get("Speed", "").split()
        modules.append(clean({
            "Name": "Physical Memory", "DeviceLocator": fields.get("Locator"), "UniqueIdentifier": locator,
            "Capacity": int(size[0]) << {"kB": 10, "KB": 10, "MB": 20, "GB": 30, "TB": 40}[size[1]],
            "Speed": int(speed[0]) if speed and speed[0].isdigit() else None,
            "MemoryType": MEMORY_TYPES.get(fields.get("Type"), 0)}))
    if not modules:
        # No SMBIOS memory devices (virtual machines): the memory the kernel sees, as one module.
        block_size = read("/sys/devices/system/memory/block_size_bytes")
        online = [b for b in glob.glob("/sys/devices/system/memory/memory*/online") if read(b) == "1"]
        capacity = int(block_size, 16) * len(online) if block_size and online else mem_total
        modules.append({"Name": "System Memory", "DeviceLocator": "System Memory",
                        "UniqueIdentifier": "System Memory", "Capacity": capacity})
    for module in modules:
        module["MemoryDevices"] = max(len(blocks), len(modules))
    return modules


def prefix_mask(prefix):
    return socket.inet_ntoa(struct.pack("!I", (0xFFFFFFFF << (32 - prefix)) & 0xFFFFFFFF))


def network_adapters():
    routes = json.loads(run("ip", "-j", "route") or "[]")
    gateways = {r["dev"]: r["gateway"] for r in routes if r.get("dst") == "default" and "gateway" in r}
    resolv = [line.split() for line in (read("/etc/resolv.conf") or "").splitlines()]
    dns = [words[1] for words in resolv if len(words) > 1 and words[0] == "nameserver"]
    domain = next((words[1] for words in resolv if len(words) > 1 and words[0] in ("domain", "search")), None)
    adapters = []
    for link in json.loads(run("ip", "-j", "addr") or "[]"):
        name, addresses = link["ifname"], link.get("addr_info", [])
        device = "/sys/class/net/%s/device" % name
        if "LOOPBACK" in link.get("flags", []) or not (addresses or os.path.exists(device)):
            continue
        addresses = sorted(addresses, key=lambda a: a["family"] != "inet")
        driver = os.path.basename(os.path.realpath(device + "/driver")) if os.path.exists(device + "/driver") else None
        adapters.append(clean({
            "Index": link["ifindex"], "ServiceName": name, "NetConnectionID": name, "Description": driver or name,
            "MACAddress": link["address"].upper() if link.get("address") else None,
            "IPEnabled": bool(addresses), "DHCPEnabled": any(a.get("dynamic") for a in addresses),
            "IPAddress": [a["local"] for a in addresses],
            "IPSubnet": [prefix_mask(a["prefixlen"]) if a["family"] == "inet" else str(a["prefixlen"]) for a in addresses],
            "DefaultIPGateway": gateways.get(name),
            "DNSServerSearchOrder": dns if addresses else None, "DNSDomain": domain if addresses else None}))
    return adapters


def disks():
    columns = "KNAME,TYPE,SIZE,MODEL,SERIAL,VENDOR,REV,TRAN,SUBSYSTEMS,MOUNTPOINT"
    tree = json.loads(run("lsblk", "-J", "-b", "-o", columns) or '{"blockdevices": []}')["blockdevices"]
    drives, owner = [], {}
    for disk in tree:
        if disk["type"] != "disk" or disk["kname"].startswith(("loop", "ram", "zram")):
            continue
        index, stack, parts = len(drives), [disk], []
        while stack:  # every device built on this disk belongs to it
            device = stack.pop()
            owner[device["kname"]] = index
            parts += [child for child in device.get("children", []) if child["type"] == "part"]
            stack += device.get("children", [])
        used = sum(part["size"] for part in parts) if parts else (disk["size"] if disk.get("mountpoint") else 0)
        subsystems = (disk.get("subsystems") or "").split(":")
        drives.append(clean({
            "Index": index, "DeviceID": "/dev/" + disk["kname"], "Name": "/dev/" + disk["kname"],
            "Model": disk.get("model"), "SerialNumber": disk.get("serial"),
            "Manufacturer": (disk.get("vendor") or "").strip() or None, "FirmwareRevision": disk.get("rev"),
            "InterfaceType": disk.get("tran") or (subsystems[1] if len(subsystems) > 1 else None),
            "Size": disk["size"], "UnpartitionedSpace": max(disk["size"] - used, 0)}))
    volumes = {}
    for line in (read("/proc/mounts") or "").splitlines():
        source, mount, filesystem = line.split()[:3]
        mount = re.sub(r"\\(\d{3})", lambda m: chr(int(m.group(1), 8)), mount)  # octal escapes
        if not source.startswith("/dev/"):
            continue
        try:
            st_dev, stats = os.stat(mount).st_dev, os.statvfs(mount)
        except OSError:
            continue
        kname = os.path.basename(os.path.realpath("/sys/dev/block/%d:%d" % (os.major(st_dev), os.minor(st_dev))))
        if kname in volumes and len(volumes[kname]["Name"]) <= len(mount):
            continue  # the same volume mounted again: keep its shortest path
        start = read("/sys/class/block/%s/start" % kname)
        volumes[kname] = clean({
            "Name": mount, "Description": "Local Fixed Disk", "DriveType": 3, "FileSystem": filesystem,
            "Size": stats.f_blocks * stats.f_frsize, "FreeSpace": stats.f_bavail * stats.f_frsize,
            "DiskIndex": owner.get(kname), "StartingOffset": int(start) * 512 if start else None})
    return drives, list(volumes.values())


def video_controllers():
    controllers = []
    for device in sorted(glob.glob("/sys/bus/pci/devices/*")):
        if not (read(device + "/class") or "").startswith("0x03"):
            continue  # not a display controller
        slot = os.path.basename(device)
        listing = shlex.split(run("lspci", "-mm", "-s", slot) or "")
        name = " ".join(listing[2:4]) if len(listing) > 3 else "PCI %s:%s" % (
            read(device + "/vendor")[2:], read(device + "/device")[2:])
        driver = os.path.basename(os.path.realpath(device + "/driver")) if os.path.exists(device + "/driver") else None
        controllers.append(clean({
            "Name": name, "VideoProcessor": name, "DeviceId": slot, "InstalledDisplayDrivers": driver,
            "DriverVersion": read("/sys/module/%s/version" % driver) if driver else None}))
    return controllers


def operating_system(data):
    release = pairs(read("/etc/os-release"), "=")
    boot = int(pairs(read("/proc/stat"), " ")["btime"])
    born = (run("stat", "-c", "%W", "/") or "0").strip()
    data["OperatingSystem"] = clean({
        "Caption": release.get("PRETTY_NAME"), "Name": release.get("NAME"), "Version": release.get("VERSION_ID"),
        "LastBootUpTime": iso(boot), "InstallDate": iso(int(born)) if born.isdigit() else None})


def network_users(data):
    defs = [line.split() for line in (read("/etc/login.defs") or "").splitlines()]
    uid_min = next((int(words[1]) for words in defs if len(words) == 2 and words[0] == "UID_MIN"), 1000)
    users = []
    for user in pwd.getpwall():
        if user.pw_uid != 0 and not uid_min <= user.pw_uid < 65534:
            continue  # system accounts
        users.append(clean({
            "Name": user.pw_name, "FullName": user.pw_gecos.split(",")[0] or user.pw_name,
            "HomeDirectory": user.pw_dir, "UserType": "Normal Account", "LastLogon": last_logon(user.pw_uid)}))
    data["NetworkLoginProfile"] = users


def last_logon(uid):
    """The time in /var/log/lastlog's record for the user (records of 292 bytes, indexed by uid)."""
    try:
        with open("/var/log/lastlog", "rb") as f:
            f.seek(uid * 292)
            record = f.read(4)
    except OSError:
        return None
    return iso(struct.unpack("=i", record)[0]) if len(record) == 4 else None


def software(data):
    packages = []
    listing = run("dpkg-query", "-W", "-f", "${Package}\\t${binary:Package}\\t${Version}\\t${Maintainer}\\t${db:Status-Abbrev}\\n")
    for line in (listing or "").splitlines():
        name, key, version, maintainer, status = line.split("\t")
        if status[1:2] != "i":
            continue  # not installed
        info = "/var/lib/dpkg/info/%s.list" % key
        info = info if os.path.exists(info) else "/var/lib/dpkg/info/%s.list" % name
        packages.append(clean({
            "DisplayName": name, "PSChildName": key, "DisplayVersion": version, "Source": "dpkg",
            "Publisher": maintainer.split("<")[0].strip() or None,
            "InstallDate": datetime.fromtimestamp(os.path.getmtime(info)).strftime("%Y-%m-%d") if os.path.exists(info) else None}))
    if listing is None:
        for line in (run("rpm", "-qa", "--qf", "%{NAME}\\t%{VERSION}-%{RELEASE}\\t%{VENDOR}\\t%{INSTALLTIME}\\n") or "").splitlines():
            name, version, vendor, installed = line.split("\t")
            packages.append(clean({
                "DisplayName": name, "PSChildName": name, "DisplayVersion": version, "Source": "rpm",
                "Publisher": None if vendor == "(none)" else vendor,
                "InstallDate": datetime.fromtimestamp(int(installed)).strftime("%Y-%m-%d")}))
    data["Software"] = packages


CATEGORIES = {"hardware": hardware, "operating_system": operating_system,
              "network_users": network_users, "software": software}


def main():
    parser = argparse.ArgumentParser(description="Prints this machine's inventory as JSON.")
    parser.add_argument("-Categories", default=",".join(CATEGORIES), help="comma-separated categories to scan")
    arguments = parser.parse_args()
    data = {}
    for category in arguments.Categories.split(","):
        scan = CATEGORIES.get(category.strip())
        if scan:
            scan(data)
    json.dump(data, sys.stdout)


if __name__ == "__main__":
    main()
