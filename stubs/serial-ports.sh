#!/usr/bin/env bash
# Stands in for the filter wheel's serial ports: runs COMMAND in a private mount namespace with a fresh,
# empty /sys/class/tty, where a simulated wheel (stubs/WheelSimulator) publishes its port and no real port
# shows. Needs root. A real wheel on a real port needs none of this.
exec unshare --mount bash -c 'mount -t tmpfs serial-ports /sys/class/tty && exec "$@"' serial-ports "$@"
