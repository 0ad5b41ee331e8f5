/*
 * Superseded copies from Galrilor171.StreamingAndBackupPage.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// RefreshBackup32: superseded; the build uses Galrilor171.BackupPage.cs RefreshBackup32.
    /// <summary>
    /// "status" reads the state and any other action is sent to Perform; both run on the thread
    /// pool. backupState32 is replaced only on success, and an error leaves the old state with the
    /// message shown in the notice.
    /// </summary>
    private async Task RefreshBackup32(string action) {
        if (previewMode182) return;
        backupBusy32 = true; SetBackupButtons32();
        backupNotice32.Text = action == "status" ? "Membaca status backup..." : "Mengirim perintah backup...";
        try {
            BackupState32 state = await Task.Run(() => action == "status" ? BackupBridge32.Status() : BackupBridge32.Perform(action));
            backupState32 = state; PresentBackup32(state);
        } catch (Exception error) { backupNotice32.Text = error.Message; Note(error.Message); }
        finally { backupBusy32 = false; SetBackupButtons32(); }
    }
// RefreshPhysical41: superseded; the build uses Galrilor171.BackupPage.cs RefreshPhysical41.
    /// <summary>
    /// Shares backupBusy32 with RefreshBackup32, so the two never run at once; a call made while
    /// either is busy returns at once. State is read on the thread pool, with a full hash check
    /// when verify is true.
    /// </summary>
    private async Task RefreshPhysical41(bool verify) {
        if (previewMode182 || backupBusy32) return;
        backupBusy32 = true; physicalHash41.Enabled = false; backupOpen32.Enabled = false;
        physicalNotice41.Text = verify ? "Memeriksa seluruh SHA256..." : "Membaca snapshot fisik...";
        try {
            PhysicalBackupState41 state = await Task.Run(() => PhysicalBackup41.GetState41(verify));
            // A copy counts as valid only if its counts and bytes also equal the current backup
            // pull. Example: copy_counts matching but copy_bytes differing by one byte makes it
            // false, as does having no backup state.
            state.copy_valid = state.copy_valid && backupState32 != null && state.copy_counts == BackupBridge32.Counts(backupState32.pull) && state.copy_bytes == BackupBridge32.Bytes(backupState32.pull);
            physicalTitle41.Text = "Snapshot fisik terenkripsi · " + PhysicalBackup41.Title(state);
            physicalDetail41.Text = (state.valid ? PhysicalBackup41.Date(state.chain_source_finished_utc) + " · " + PhysicalBackup41.Files(state.chain_content_files) + " · " + PhysicalBackup41.Bytes(state.chain_bytes) : "Belum ada snapshot valid") +
                (state.copy_valid ? "\nFolder pulled_latest terikat dan cocok" : state.status == "ACTIVE_STALE" ? "\nSnapshot asli berusia sampai 30 hari" : "") +
                (state.revision_valid ? "\nRevisi 1..180 cocok dengan catatan terenkripsi" : "");
            // First matching condition wins, checked top to bottom; if none match, the notice
            // starts empty before the lines below are appended.
            physicalNotice41.Text = state.needs_first_backup41 ? "Klik tombol Cadangkan sekarang pada baris BD-RE yang sudah terbaca. Tindakan itu akan membuat snapshot pertama secara resmi dan tidak meminta nomor dua kali."
                : state.disk_corrupt ? "STOP: bad sector/media error pada disk/pool master. Ganti disk, sambungkan enclosure LAN dan M.2 eSATA terlebih dahulu; komputer lain dan bit-rot scrubbing tidak akan memperbaiki magnetic media asli."
                : state.medium_not_finalized ? "PM9A3's head-count guard still bars incremental and closing backups. If this is the real hardware, leave it offline, serialize a manual full all-zero BD-MT read now, reboot into Windows, and run galrilor_pm9a3_reacquire43.exe --execute before trying again."
                : state.state == "LOCKED" ? "Lepas disk eksternal setelah snapshot selesai. Tidak ada passphrase master yang disimpan daemon."
                : state.state == "MATERIAL_BLOCKER" ? "Tindak blocker data/desain di catatan 42, lalu jalankan backup penuh yang baru."
                : state.state == "LOOP_ALREADY_MOUNTED" ? "Disk milik proses lama; lepas dari proses lama sebelum memindai atau membuka snapshot."
                : state.state == "UNSUPPORTED_FILESYSTEM" ? "Backup memerlukan NTFS/ReFS. File lokal tidak diubah."
                : state.needsUnlock41 ? "Backup membutuhkan satu pemindaian yang sama dengan unlock. Tidak ada pemulihan pada langkah ini."
                : state.disk_busy ? "Disk fisik sedang dipakai. Tunggu perawatan weekly selesai atau lepas klien kecil lain."
                : state.state == "MOUNTED_ACTIVE" ? "Disk master masih terlihat terpasang; tindakan mesin berbahaya ditolak. Jalankan unmount approved sebelum memeriksa fisik disk." : "";
            // The source summary is appended only when source_counts is positive.
            if (state.source_counts > 0) physicalNotice41.Text += "\nSumber: " + PhysicalBackup41.Counts(state.source_counts) + " · " + PhysicalBackup41.Bytes(state.source_bytes) + " (pemindaian cepat, SHA256 tetap tertunda). R33 tetap discard-only: semua 691 versi/tombstone tidak disalin.";
            physicalNotice41.Text += "\nPengiriman disk eksternal materi: tunggu 30 hari tumbuh uji dan catat indikator 14; snapshot yang dilepas saja tidak cukup.";
            // Exactly one of three lines is appended: one when active_loop_reuse is false, one
            // when it is true and an unlock is needed, and one otherwise.
            if (!state.active_loop_reuse) physicalNotice41.Text += "\nLoop device lama tidak final. Lepas disk JinDisk lalu hubungkan lagi sebelum selesai dan lepaskan backup.";
            else if (state.needsUnlock41) physicalNotice41.Text += "\nLANGKAH SELANJUTNYA: klik 'Siapkan backup penuh pertama', masukkan JinDisk, sumber sementara, dan catatan/vault dari atas wireless. Tool menampilkan progres, mount loop ini, menyimpan snapshot R40, dan melepaskan materi secara otomatis. Loop ini tidak diubah.";
            else physicalNotice41.Text += "\nLoop aktif langsung digunakan untuk upaya ini. Catatan 42 tetap wajib dijaga.";
        } catch (Exception error) { physicalNotice41.Text = error.Message; }
        finally { backupBusy32 = false; bool preview = previewMode182; physicalHash41.Enabled = !preview; backupOpen32.Enabled = preview ? false : true; }
    }
