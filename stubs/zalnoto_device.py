"""Stand-in support, not a tool: the simulated tablet shared by the fastboot, adb and edl
stand-ins. The tablet is the folder named by $ZALNOTO_DEVICE_DIR:
  mode            one word: adb, recovery, fastboot, fastbootd or edl
  partitions/     LABEL.img, one file per partition
  unlocked        present while the bootloader is unlocked
  current-slot    a or b
  packages.txt    installed packages, one a line
"""
import os
import sys
import time


def folder():
    path = os.environ.get("ZALNOTO_DEVICE_DIR", "")
    return path if path and os.path.isdir(path) else None


def _file(name):
    return os.path.join(folder(), name)


def mode():
    """The device's mode, or None when no device is plugged in."""
    if folder() is None or not os.path.exists(_file("mode")):
        return None
    with open(_file("mode")) as f:
        return f.read().strip()


def set_mode(new_mode):
    with open(_file("mode"), "w") as f:
        f.write(new_mode + "\n")


def serial():
    return os.path.basename(os.path.normpath(folder()))


def slot():
    try:
        with open(_file("current-slot")) as f:
            return f.read().strip() or "a"
    except FileNotFoundError:
        return "a"


def set_slot(new_slot):
    with open(_file("current-slot"), "w") as f:
        f.write(new_slot + "\n")


def partition(label):
    return os.path.join(folder(), "partitions", label + ".img")


def partitions():
    directory = os.path.join(folder(), "partitions")
    return sorted(n[:-4] for n in os.listdir(directory) if n.endswith(".img")) if os.path.isdir(directory) else []


def unlocked():
    return os.path.exists(_file("unlocked"))


def packages():
    try:
        with open(_file("packages.txt")) as f:
            return [line.strip() for line in f if line.strip()]
    except FileNotFoundError:
        return []


def set_packages(names):
    with open(_file("packages.txt"), "w") as f:
        f.writelines(name + "\n" for name in names)


def wait_for(modes, error):
    """Waits for the device to come up in one of the modes, like the real tools do (here for at
    most 10 s), and returns that mode; fails with the error after that."""
    deadline = time.monotonic() + 10
    while (current := mode()) not in modes:
        if time.monotonic() > deadline:
            fail(error)
        time.sleep(0.1)
    return current


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)
