// ProductionJob is the erase operation's name for EcsdJobOperation.
global using ProductionJob = eMMC.EcsdJobOperation;
