using ALBELOR.AV;
