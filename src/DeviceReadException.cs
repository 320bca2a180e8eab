/*
 * Exception that wraps any failure met while reading or querying the board.
 */
using System;

internal sealed class DeviceReadException : Exception {
    internal DeviceReadException(Exception cause) : base("板卡信息读取失败", cause) { }
}
