/*
 * An IOException signalling that the service version check should be retried later.
 */
using System;
using System.IO;

namespace PelroTro.Transport.Updates;

public sealed class ServiceUpdateCheckDeferredException(Exception? inner = null)
    : IOException("Не удалось проверить версию системной службы. Проверим ещё раз.", inner);
