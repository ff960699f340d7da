# Stand-in for Orbi.pyw, the voice assistant itself, which is not in this repo:
# it appends a line to orbi.log beside itself, so that a start can be seen.
import datetime, os

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "orbi.log"), "a") as log:
    log.write("Orbi started %s\n" % datetime.datetime.now().isoformat())
