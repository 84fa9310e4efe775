#!/bin/sh
# Stand-in for the updater that the operator supplies as Updater.sh beside the program: it only says that it was started.
echo "Updater.sh started: a stand-in, nothing is updated"
