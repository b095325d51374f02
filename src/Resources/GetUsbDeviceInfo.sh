#!/bin/sh
# Prints one line "0xVVVV;0xPPPP;0xLLLLLLLL" (vendor id, product id, location id) per USB device,
# read from the properties that `ioreg -p IOUSB -l -w 0` prints (in decimal) for each device.
ioreg -p IOUSB -l -w 0 | awk '
    /"idVendor" = / { vendor = $NF }
    /"idProduct" = / { product = $NF }
    /"locationID" = / { location = $NF }
    /^[ |]*}[ ]*$/ {
        if (vendor != "" && product != "" && location != "")
            printf "0x%04x;0x%04x;0x%08x\n", vendor, product, location
        vendor = ""; product = ""; location = ""
    }'
