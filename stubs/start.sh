#!/usr/bin/env bash
# 替身启动脚本: 启动设备替身 (机械手, 两个 Hirata 载入口, 三菱 PLC, 预对准器), 再用 mono 启动主窗口替身 (程序本身; 标准输入每行一个操作, 如 Online).
# 载入口上的载具: /tmp/jetefem/LP1.map 与 LP2.map (25 个字符, 每槽一个: 0 空, 1 有片); 文件不存在表示没有载具.
# 研华卡的输入 (传感器): /tmp/jetefem/advantech.di, 没有时复制健康空闲机台的值 stubs/devices/advantech_healthy.di.
set -euo pipefail
cd "$(dirname "$0")/.."
dir=/tmp/jetefem
mkdir -p "$dir"
[ -f "$dir/advantech.di" ] || cp stubs/devices/advantech_healthy.di "$dir/advantech.di"
dotnet build stubs/Window/Window.csproj -nologo -v q
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/devices/robot.py --port 6740 --map-dir "$dir" --fail-file "$dir/robot.fail" &
python3 stubs/devices/plc.py --port 6731 --ctl-port 6732 --wiring stubs/devices/plc_wiring.json &
python3 stubs/devices/aligner.py --port 6750 --fail-file "$dir/aligner.fail" &
for lp in LP1 LP2; do
    socat pty,link=$dir/$lp,raw,echo=0 EXEC:"python3 stubs/devices/loadport.py --map $dir/$lp.map --fail-file $dir/$lp.fail",pty,raw,echo=0 &
done
sleep 1
cd stubs/Window/bin/Debug/net48
mono briteDor.Window.exe
