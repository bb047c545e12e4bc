#!/bin/sh
# Stand-in for the GRUB install script: it reports the install it was asked for and writes nothing.
# Arguments: <partition device> <its mount point, / or /boot> <drive device>
echo "grubinstall (stand-in): would install GRUB to the drive '$3' for the partition '$1' mounted at '$2'; nothing was written."
