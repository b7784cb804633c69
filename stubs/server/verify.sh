# Part of the stand-in VPN server: accepts a login when "username password" is a line of
# accounts.txt. OpenVPN hands over a file holding the username, then the password.
user=$(sed -n 1p "$1")
pass=$(sed -n 2p "$1")
grep -qxF -- "$user $pass" accounts.txt
